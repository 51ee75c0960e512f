/*
 * Pairs a setting's name with its value, both kept as public strings.
 */
using URadioServer;

namespace URadioServer
{
    public class Setting
    {

        public string Name;
        public string Value;

        public Setting(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }
    }
}
