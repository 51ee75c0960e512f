/*
 * Accepts a mode and filter pair for a CI-V address only as follows: ICR9000 needs mode 2 with any
 * filter, ICR8500 needs mode 2 with filter 50, and every other address returns false.
 */
namespace Radio.Icom
{
    internal class CIV_CapHacks
    {
        public static bool CheckMode(CIV.CIVAddress Code, byte Mode, byte Filter)
        {
            switch (Code)
            {
                case CIV.CIVAddress.ICR9000:
                    return Mode == 2;
                case CIV.CIVAddress.ICR8500:
                    return Mode == 2 && Filter == 50;
                default: return false;
            }
        }
    }
}
