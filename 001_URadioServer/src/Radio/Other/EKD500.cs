/*
 * Drives a shortwave receiver over a 7-bit, even-parity serial line by typing commands one
 * character at a time with 50 ms pauses. Configure only stores the settings. Each Open builds and
 * opens a new SerialPort from those settings, and Close closes and disposes it. Every command is
 * preceded by "D01", so a command of n characters blocks the caller for about (n+3)·50 ms.
 * SetTuning keeps the last frequency, mode and filter it sent and sends only what differs. The
 * filter is sent again whenever the mode changes. GetStatus always reports online, and SetOption
 * supports no options.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace Radio.Other
{
    public class EKD500
        : URadioServer.Radio.IReceiver, URadioServer.IPluginSettings, URadioServer.Radio.IHasSerialPort
    {
        #region Events
        public event EventHandler<URadioServer.Radio.AvailableModesChangedEventArgs> AvailableModesChanged;
        public event EventHandler<URadioServer.Radio.RadioTextChangedEventArgs> RadioTextChanged;
        #endregion
        #region Internal Variables
        private SerialPort COM;
        private byte[] _AvailableModes;
        private byte[] _AvailableFilters;
        private URadioServer.Radio.ReceiverCapabilities _Capabilities;
        /// <summary>
        /// Held until Open reads it, so Configure must be called before Open.
        /// </summary>
        private URadioServer.ISettingsCollection _Configuration;


        /// <summary>
        /// The last values sent to the receiver; all 0 until the first SetTuning, so the first call
        /// sends frequency, mode and filter.
        /// </summary>
        private ulong _Frequency;
        private byte _Mode;
        private byte _Filter;

        #endregion
        #region Interface implemented stuff
        /// <summary>
        /// Exposes the current port instance: null before the first Open, and disposed after Close
        /// until the next Open replaces it.
        /// </summary>
        System.IO.Ports.SerialPort URadioServer.Radio.IHasSerialPort.SerialPort
        {
            get { return COM; }
        }

        public EKD500()
        {
            _Capabilities = new URadioServer.Radio.ReceiverCapabilities();
            _Capabilities.Options = new URadioServer.Radio.ReceiverOptions[] { URadioServer.Radio.ReceiverOptions.Filter, URadioServer.Radio.ReceiverOptions.Frequency, URadioServer.Radio.ReceiverOptions.Mode };
            Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new URadioServer.Radio.FrequencyRange(0, 30000000) };
            Capabilities.Modes.Clear(); Capabilities.Modes.Add(1, "AM"); Capabilities.Modes.Add(6, "CW");
            Capabilities.Modes.Add(2, "S-AM"); Capabilities.Modes.Add(5, "SSB");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(3, "150 Hz"); Capabilities.Filters.Add(4, "400 Hz");
            Capabilities.Filters.Add(6, "750 Hz"); Capabilities.Filters.Add(15, "1.75 kHz");
            Capabilities.Filters.Add(50, "3.1 kHz"); Capabilities.Filters.Add(230, "6 kHz");
            // These keys match the cases of the filter switch in SetTuning.
            _AvailableFilters = new byte[] { 3, 4, 6, 15, 50, 230 };
            _AvailableModes = new byte[] { 1, 2, 5, 6 };
        }

        public URadioServer.UserSetting[] GetSettings()
        {
            // The baud rate is limited to this fixed list and defaults to 2400; the port list is
            // read when this is called.
            return new URadioServer.UserSetting[] { 
              URadioServer.UserSetting.NewSelectText("Radio.RFT.EKD500.BaudRate", new string[] { "200", "300", "600", "1200", "2400" }, "2400"),
              URadioServer.UserSetting.NewSelectText("Radio.RFT.EKD500.ComPort", System.IO.Ports.SerialPort.GetPortNames()) 
            };
        }

        public byte[] AvailableFilters
        {
            get { return _AvailableFilters; }
        }

        public byte[] AvailableModes
        {
            get { return _AvailableModes; }
        }

        public URadioServer.Radio.ReceiverCapabilities Capabilities
        {
            get { return _Capabilities; }
        }

        public void Configure(URadioServer.ISettingsCollection Config)
        {
            _Configuration = Config;
        }

        public void Open()
        {
            // A fresh port is created on each Open, so settings changed through Configure take
            // effect at the next Open.
            COM = new System.IO.Ports.SerialPort();
            if (COM.IsOpen) { COM.Close(); };
            COM.PortName = _Configuration.GetItem("Radio.RFT.EKD500.ComPort", "");
            // Int32.Parse throws FormatException if the stored baud rate is not numeric.
            COM.BaudRate = Int32.Parse( _Configuration.GetItem("Radio.RFT.EKD500.BaudRate", "2400"));
            // Line format is 7 data bits, even parity and two stop bits.
            COM.DataBits = 7;
            COM.Handshake = System.IO.Ports.Handshake.RequestToSend;
            COM.DtrEnable = false;
            COM.RtsEnable = false;
            COM.Parity = System.IO.Ports.Parity.Even;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = System.Text.Encoding.ASCII;
            COM.StopBits = System.IO.Ports.StopBits.Two;
            COM.WriteTimeout = 100;
            // Short timeouts: 100 ms per write and 500 ms per read.
            COM.ReadTimeout = 500;
            COM.NewLine = "\r";
            COM.Open();
        }

        public void Close()
        {
            COM.Close();
            // After Dispose this instance cannot be reopened; Open builds a new one.
            COM.Dispose();
        }

        // Commando an den EKD500 zuschicken (Mehrere "Komponenten" müssen möglicherweise einzeln verschickt werden!!)
        private void SendCommand(params string[] cmd)
        {
            // Example cost: tuning 7,050,000 Hz sends "f", "7050" and "e" after "D01", which is 9
            // characters, or about 450 ms of blocking.
            COM.DiscardInBuffer();    // Eingangsbuffer leeren

            // Tastatur vorher auf ferngesteuerter Modus setzen
            SendCommandComponent("D01");
            
            // jetzt die anderen Komponenten an den Tuner schicken
            foreach (string s in cmd)
            {
                SendCommandComponent(s);
            }
        }

        private void SendCommandComponent(string str)
        {
            for (int iCnt = 0; iCnt < str.Length; iCnt++)
            {
                // One character per write, followed by a 50 ms sleep on the calling thread.
                COM.Write(str.Substring(iCnt, 1));
                System.Threading.Thread.Sleep(50);
            };
        }

        #endregion
        #region Accessor Methods

        public URadioServer.Radio.Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            // The receiver is not queried; squelch and signal are left untouched.
            Online = true; return URadioServer.Radio.Result.OK;
        }

        public URadioServer.Radio.Result SetOption(URadioServer.Radio.ReceiverOptions Option, ref byte Value)
        {
            return URadioServer.Radio.Result.ERR_Func;
        }

        public URadioServer.Radio.Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            System.Globalization.NumberFormatInfo numinfo = new System.Globalization.NumberFormatInfo();
            // A '.' decimal separator keeps the kHz value independent of the locale.
            numinfo.NumberDecimalSeparator = ".";

            // letzte gültige Werte annehmen, wenn kein neuer Wert vorhanden ist
            if (frequency == 0) frequency = _Frequency;
            if (mode == 0) mode = _Mode;
            if (filter == 0) filter = _Filter;

            if (frequency < 0) frequency = 0;
            // Clamp to the highest 10 Hz step below the 30 MHz band end; after rounding, e.g.
            // 7,055,437 Hz becomes 7,055,430 and is sent as f 7055.43 e.
            if (frequency > 29999990) frequency = 29999990;
            // die letzte ganze Stelle ist immer 0
            frequency = (frequency/10)*10;


            // Frequenz setzen (in kHz) und mit Bestätigung
            if (_Frequency != frequency) SendCommand("f", ((Double)frequency / 1000).ToString(numinfo), "e");

            // Mode setzen
            if (_Mode != mode)
            {
                // Each handled mode maps to one "m…e" command; any other mode sends "m2e" and is
                // reported back to the caller as AM.
                switch ((URadioServer.Radio.EModulation)mode)
                {
                    case URadioServer.Radio.EModulation.CW:
                        SendCommand("m1e");
                    break;
                    case URadioServer.Radio.EModulation.WFM:
                        SendCommand("m5e");
                        break;
                    case URadioServer.Radio.EModulation.AM:
                        SendCommand("m2e");
                        break;
                    case URadioServer.Radio.EModulation.USB:
                        SendCommand("m4e");
                        break;
                    default:
                        SendCommand("m2e");
                        mode = (byte)URadioServer.Radio.EModulation.AM;
                        break;
                }
            }

            // Filter setzen --> dabei unbedingt neuen Mode berücksichtigen
            if ((_Filter != filter) || (_Mode != mode))
            {
                // The cached filter alone is not enough here: a mode change also resends the
                // filter. Unknown filter values send "b6e" and report 230 back.
                switch (filter)
                {
                    case 3:
                        SendCommand("b1e");
                    break;

                    case 4:
                        SendCommand("b2e");
                    break;

                    case 6:
                        SendCommand("b3e");
                    break;

                    case 15:
                        SendCommand("b4e");
                    break;

                    case 50:
                        SendCommand("b5e");
                    break;

                    case 230:
                        SendCommand("b6e");
                    break;

                    default:
                        SendCommand("b6e");
                        filter = 230;
                    break;
                }
            }
            
            // Variablen für die letzten Werte setzen                       
            _Frequency = frequency;
            // The cache is updated only after every command has been written, so if a write
            // throws, the old values remain and the next call sends everything that differs again.
            _Mode = mode; 
            _Filter = filter;
            return URadioServer.Radio.Result.OK; 
        }

        public URadioServer.Radio.Result ChangeRadioText()
        {
            // Returns OK without sending anything.
            return URadioServer.Radio.Result.OK;
        }

        public string RadioText
        {
            get { return null; }
        }
        #endregion
    }
}
