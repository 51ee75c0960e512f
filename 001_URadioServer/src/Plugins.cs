/*
 * Loads plugin objects from assembly files and describes the settings a plugin exposes to its
 * host. LoadPlugin resolves a file name against the working directory, loads the assembly and
 * creates an instance of one type in it by name. UserSetting is a value type that records one
 * configurable setting, built only through its factory methods, one family per kind of setting.
 * PrefixName copies a setting under a longer name, so several instances of one plugin can keep
 * separate settings.
 */
using System;
using System.IO;
using System.Reflection;

namespace URadioServer {
    public static class PluginLoader {
        /// <summary>
        /// The type name is the assembly's own simple name plus "." plus ModuleName. For example, a
        /// file whose assembly is named "Radio.External" and ModuleName "Protocol" gives
        /// "Radio.External.Protocol". Assembly.CreateInstance returns null when no such type
        /// exists, so callers receive null rather than an exception in that case.
        /// </summary>
        public static object LoadPlugin(string Filename, string ModuleName) {
            Console.WriteLine("Loading plugin: " + Filename + "/" + ModuleName);
            // Filename is taken relative to the process's current working directory. Path.Combine
            // returns Filename unchanged when it is already an absolute path.
            Assembly ModuleAssembly = Assembly.LoadFile(Path.Combine(Environment.CurrentDirectory, Filename));
            string BaseName = ModuleAssembly.GetName().Name;
            return ModuleAssembly.CreateInstance(BaseName + "." + ModuleName);
        }
    }
    /// <summary>
    /// Which members carry meaning depends on Type: Values for the select kinds, Keys only for
    /// SelectKey, Min and Max only for Numeric. Setters are private, so a setting is fixed once a
    /// factory returns it.
    /// </summary>
    public struct UserSetting {
        public enum EType { Text, Numeric, SelectText, SelectNum, Boolean, Special, SelectKey }

        public string Name { get; private set; }
        public UserSetting.EType Type { get; private set; }
        /// <summary>
        /// Stored as text for every kind: numbers through ToString, and booleans as "1" or "0".
        /// </summary>
        public string Value { get; private set; }
        public string[] Keys { get; private set; }
        public string[] Values { get; private set; }
        public int Min { get; private set; }
        public int Max { get; private set; }
        public static UserSetting NewText(string Name) {
            return NewText(Name, String.Empty);
        }
        public static UserSetting NewText(string Name, string DefaultValue) {
            UserSetting u = new UserSetting();
            u.Name = Name;
            u.Type = EType.Text;
            u.Value = DefaultValue;
            return u;
        }
        public static UserSetting NewSelectText(string Name, string[] Options) {
            return NewSelectText(Name, Options, null);
        }
        public static UserSetting NewSelectText(string Name, string[] Options, string DefaultValue) {
            UserSetting u = new UserSetting();
            u.Name = Name;
            u.Type = EType.SelectText;
            // A null option list becomes an empty array, so Values is never null for this kind.
            // With no options Value is empty; with no default it takes the first option, e.g.
            // {"AM","FM"} gives "AM". A given default is stored without checking that it is one of
            // the options.
            if (Options == null) Options = new string[] { };
            if (Options.Length == 0) {
                u.Value = String.Empty;
            } else if (DefaultValue == null) {
                u.Value = Options[0];
            } else {
                u.Value = DefaultValue;
            }
            u.Values = Options;
            return u;
        }
        public static UserSetting NewSelectNum(string Name, string[] Options) {
            return NewSelectNum(Name, Options, 0);
        }
        /// <summary>
        /// The default is stored as its decimal string. Options are kept as given, including null,
        /// unlike NewSelectText.
        /// </summary>
        public static UserSetting NewSelectNum(string Name, string[] Options, int DefaultValue) {
            UserSetting u = new UserSetting();
            u.Name = Name;
            u.Type = EType.SelectNum;
            u.Value = DefaultValue.ToString();
            u.Values = Options;
            return u;
        }
        public static UserSetting NewSelectKey(string Name, string[] Keys, string[] Options) {
            return NewSelectKey(Name, Keys, Options, null);
        }
        /// <summary>
        /// Keys and Options are stored as given, with no check that their lengths match, and Value
        /// stays null when no default is passed.
        /// </summary>
        public static UserSetting NewSelectKey(string Name, string[] Keys, string[] Options, string DefaultValue) {
            UserSetting u = new UserSetting();
            u.Name = Name;
            u.Type = EType.SelectKey;
            u.Value = DefaultValue;
            u.Keys = Keys;
            u.Values = Options;
            return u;
        }
        public static UserSetting NewNumeric(string Name, int Min, int Max) {
            return NewNumeric(Name, Min, Max, 0);
        }
        /// <summary>
        /// The default is not compared with Min and Max, so the three-argument overload yields "0"
        /// even when 0 lies outside the range.
        /// </summary>
        public static UserSetting NewNumeric(string Name, int Min, int Max, int DefaultValue) {
            UserSetting u = new UserSetting();
            u.Name = Name;
            u.Type = EType.Numeric;
            u.Value = DefaultValue.ToString();
            u.Min = Min;
            u.Max = Max;
            return u;
        }
        public static UserSetting NewBoolean(string Name) {
            return NewBoolean(Name, false);
        }
        public static UserSetting NewBoolean(string Name, bool DefaultValue) {
            UserSetting u = new UserSetting();
            u.Name = Name;
            u.Type = EType.Boolean;
            u.Value = DefaultValue ? "1" : "0";
            return u;
        }

        /// <summary>
        /// Returns a new value and leaves this one unchanged. The Keys and Values arrays are shared
        /// with the original, not copied. Example: prefix "Rx1." on "Radio.External.Password" gives
        /// "Rx1.Radio.External.Password".
        /// </summary>
        public UserSetting PrefixName(string prefix) {
            UserSetting Result = new UserSetting();
            Result.Name = prefix + this.Name;
            Result.Type = Type;
            Result.Value = Value;
            Result.Keys = Keys;
            Result.Values = Values;
            Result.Min = Min;
            Result.Max = Max;
            return Result;
        }
    }
}
