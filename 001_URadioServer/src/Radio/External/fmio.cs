/*
 * Tunes an FM receiver by running an external command-line program instead of talking to hardware.
 * Open and Close only flip a local online flag. Each stereo/mono change or tuning call starts the
 * configured executable with device, mono and frequency arguments. It then waits up to one second
 * and kills the process if it is still running. The executable path is only assigned in Configure,
 * so Configure has to run before any tuning call. Status is not read back; GetStatus reports fixed
 * values while online.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using URadioServer.Radio;

namespace Radio.External
{
    public class fmio : URadioServer.IPluginSettings, URadioServer.Radio.IReceiver
    {
        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

        /// <summary>
        /// Set only by Open and Close; while false, GetStatus, SetOption and SetTuning all return
        /// ERR_Offline without starting the program.
        /// </summary>
        bool _Online = false;
        bool _Mono = false;
        /// <summary>
        /// Held in MHz, not Hz; 0 means nothing has been tuned yet, and Update then skips launching
        /// the program.
        /// </summary>
        decimal _Frequency = 0;
        string _FMIO_Path;
        /// <summary>
        /// An empty device name means no -d argument is added to the command line.
        /// </summary>
        string _FMIO_Device = string.Empty;

        public fmio()
        {
            this.Capabilities = new ReceiverCapabilities();
            // Band edges are in Hz: 80 MHz to 110 MHz.
            this.Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(80000000ul, 110000000ul) };
            this.Capabilities.Filters.Add(100, "Default");
            this.Capabilities.Modes.Add((byte)EModulation.WFM, "WFM");
            this.AvailableFilters = new byte[] { 100 };
            this.AvailableModes = new byte[] { (byte)EModulation.WFM };
        }

        public fmio(string fmio_driver)
            : this()
        {
            // This device name also becomes the default for the driver setting in GetSettings and
            // Configure.
            _FMIO_Device = fmio_driver;
        }

        #region Interface implemented stuff

        public URadioServer.UserSetting[] GetSettings()
        {
            return new URadioServer.UserSetting[] { 
              URadioServer.UserSetting.NewText("Radio.External.FMIO.Path", "fmio"),
              URadioServer.UserSetting.NewText("Radio.External.FMIO.Driver", _FMIO_Device) 
            };
        }

        public byte[] AvailableFilters
        {
            get;
            private set;
        }

        public byte[] AvailableModes
        {
            get;
            private set;
        }

        public ReceiverCapabilities Capabilities { get; private set; }

        public void Configure(URadioServer.ISettingsCollection Config)
        {
            _FMIO_Path = Config.GetItem("Radio.External.FMIO.Path", "fmio");
            // Falls back to the device given to the constructor, or empty, when the setting is
            // absent.
            _FMIO_Device = Config.GetItem("Radio.External.FMIO.Driver", _FMIO_Device);
        }

        public void Open()
        {
            _Online = true;
        }

        public void Close()
        {
            _Online = false;
        }

        /// <summary>
        /// Prepends the device as -d "name" with any quote characters removed, so the name cannot
        /// end the quoting early; e.g. device abc and Args "-f 98.5 -i" give -d "abc" -f 98.5 -i.
        /// The caller owns the returned Process. If waiting throws, the process is disposed before
        /// the exception is rethrown.
        /// </summary>
        Process ExtCallStart(string Args, bool RedirectOutput)
        {
            if (_FMIO_Device.Length > 0)
                Args = "-d \"" + _FMIO_Device.Replace("\"", "") + "\" " + Args;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.Arguments = Args;
            psi.ErrorDialog = false;
            psi.FileName = _FMIO_Path;
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;

            Process ret = Process.Start(psi);

            try
            {
                ret.WaitForExit(1000);
                return ret;
            }
            catch
            {
                ret.Dispose();
                throw;
            }
        }

        void ExtCallNoRet(string Args)
        {
            // The process has already had up to one second from ExtCallStart; one still running is
            // killed, and using disposes it either way.
            using (Process p = ExtCallStart(Args, true))
            {
                if (!p.HasExited)
                    p.Kill();
            }
        }

        /// <summary>
        /// Nothing is queried: while online, the signal is always 128 and squelch is always open.
        /// </summary>
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {

            Online = _Online;
            if (!_Online) return Result.ERR_Offline;
            Signal = 128;
            SquelchOpen = true;

            return Result.OK;
        }

        void Update()
        {
            if (_Frequency == 0) return;

            // Invariant formatting keeps '.' as the decimal point in any locale; e.g. mono at 98.5
            // MHz gives "-m -f 98.5 -i".
            string Args = (_Mono ? "-m " : "") + "-f " +
                _Frequency.ToString(NumberFormatInfo.InvariantInfo) + " -i";

            ExtCallNoRet(Args);
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            if (!_Online) return Result.ERR_Offline;
            switch (Option)
            {
                case ReceiverOptions.StereoMono:
                    // A value of 0 selects mono and any other value selects stereo; the program is
                    // relaunched at once with the current frequency.
                    _Mono = Value == 0;
                    Update();
                    return Result.OK;
                default:
                    return Result.ERR_Func;
            }
        }

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            if (!_Online) return Result.ERR_Offline;

            // Mode and filter are forced to the only supported pair and written back to the
            // caller.
            mode = (byte)EModulation.WFM;
            filter = 100;

            // A frequency of 0 keeps the previous one; e.g. 98,500,000 Hz is stored as 98.5.
            if (frequency > 0)
                _Frequency = (decimal)frequency / 1000000;

            Update();

            // The Hz value written back is the stored one, so the caller gets 0 if nothing has
            // been tuned yet.
            frequency = (ulong)(_Frequency * 1000000);

            return Result.OK;
        }

        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        public string RadioText
        {
            get { return null; }
        }

        #endregion
    }
}
