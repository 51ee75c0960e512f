namespace URadioServer.Radio
{
    /// <summary>
    /// Status codes: zero means success and every error value is negative.
    /// </summary>
    public enum Result
    {
        OK = 0,

        /// <summary>
        /// Receiver isn't activated
        /// </summary>
        ERR_Offline = -2,

        ERR_Unknown = -3,
        ERR_Range = -10,
        ERR_Func = -11,
    }
}
