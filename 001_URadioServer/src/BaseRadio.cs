using System;
using URadioServer.Radio;

namespace URadioServer
{
    /// <summary>
    /// Adapts request-based radio drivers to IReceiver. Each interface call is turned into a
    /// ChangeRequest, run synchronously, and answered from the Result it leaves behind.
    /// </summary>
    public abstract class BaseRadio : IReceiver, IPlugin
    {
        public abstract void ExecuteRequestA(ChangeRequest Request);

        #region "V.2 Externally Used Radio Control Things"

        public virtual void Open(ISettingsCollection Config)
        { }
        protected int pFrequency;
        protected EModulation pModulation;
        protected EFilter pFilter;
        protected byte pVolume;
        protected byte pSquelch;
        protected bool pBusy;
        protected byte pSignal;
        protected EStatus pStatus = EStatus.Closed;

        /// <summary>
        /// Returns the same instance so the caller can read its Result and Status.
        /// </summary>
        public ChangeRequest ExecuteRequest(ChangeRequest Request)
        {
            this.ExecuteRequestA(Request);
            return Request;
        }

        /// <summary>
        /// A failure is raised through OnError as non-fatal, and the caller gets only false.
        /// </summary>
        bool SetRequestA(ChangeRequest Request)
        {
            ExecuteRequestA(Request);
            if (Request.Result != ChangeRequest.EResult.OK)
            {
                RaiseOnError(new Exception("SetRequestA failed: " + Request.Result.ToString()), false);
                return false;
            }
            else
                return true;
        }
        public event EventHandler StatusChanged;

        public event OnErrorEventHandler OnError;

        public virtual void Close()
        { }
        #region "Support things for child classes"

        public delegate void OnErrorEventHandler(Exception Ex, bool Fatal);

        protected void SetCapabilities(params ECapabilities[] Capabilities)
        {

        }

        public byte Signal
        {
            get { return pSignal; }
        }

        public EStatus Status
        {
            get { return pStatus; }
        }

        /// <summary>
        /// The status is stored before StatusChanged fires, so handlers read the new value.
        /// </summary>
        protected void OnStatusChanged(EStatus NewStatus)
        {
            pStatus = NewStatus;
            if (StatusChanged != null) StatusChanged(this, new EventArgs());
        }

        protected void RaiseOnError(Exception Ex, bool Fatal)
        {
            if (OnError != null) OnError(Ex, Fatal);
        }
        #endregion

        #endregion

        #region "V.1"

        /// <summary>
        /// These numeric values are the mode bytes used in SetTuning and in the Capabilities.Modes
        /// and AvailableModes tables.
        /// </summary>
        public enum EModulation : byte
        {
            AM = 1,
            WFM = 2,
            NFM = 3,
            LSB = 4,
            USB = 5,
            CW = 6
        }

        /// <summary>
        /// These values are the filter bytes used in SetTuning, Capabilities.Filters and
        /// AvailableFilters, with each name giving the width in kHz.
        /// </summary>
        public enum EFilter : byte
        {
            Filter3K = 3,
            Filter6K = 6,
            Filter15K = 15,
            Filter50K = 50,
            Filter230K = 230
        }

        public enum EStatus : byte
        {
            Closed = 1,
            Offline = 2,
            WaitIdle = 4,
            Initializing = 5,
            Online = 6,
            Error = 7
        }

        public enum ECapabilities : uint
        {
            AutoUpdate = 0,
            Poll = 1,
            SetFrequency = 2,
            SetModulation = 3,
            SetFilter = 4,
            SetVolume = 5,
            Squelch = 6,
            IfShift = 7,
            Attenuator = 9,
            NoiseBlanker = 10,
            AGC = 11,
            CenterMeter = 16
        }

        public enum EPollType : byte
        {
            Power,
            Busy,
            Signal,
            Center
        }

        public struct ForbiddenRange<T>
        {
            public T Min;
            public T Max;
        }

        #region " Changerequest base"
        /// <summary>
        /// Result starts at its default of 0, which is OK, so a handler that never assigns Result
        /// reports success.
        /// </summary>
        public abstract class ChangeRequest
        {
            public enum EStatus : byte
            {
                Queued = 1,
                Processing = 2,
                Processed = 3
            }
            public enum EResult : byte
            {
                OK = 0,
                ERR_UNKNOWN = 1,
                /// <summary>
                /// SetTuning translates these codes into Radio.Result values; any code it does not
                /// list becomes ERR_Unknown.
                /// </summary>
                ERR_NOT_SUPPORTED = 0x10,
                ERR_OUT_OF_RANGE = 0x11,
                ERR_OFFLINE = 0x12
            }

            public EStatus Status;
            public EResult Result;
        }
        #endregion

        #region " Called when a frequency change is requested "
        public class TuneRequest : ChangeRequest
        {
            public int Frequency;
            public EModulation Modulation;
            public EFilter Filter;

            public TuneRequest(int Frequency, EModulation Modulation, EFilter Filter)
            {
                this.Frequency = Frequency;
                this.Modulation = Modulation;
                this.Filter = Filter;
            }
        }
        #endregion

        #region " Called when a value setting should be altered (volume/IfShift/etc) "
        public class ValueChangeRequest : ChangeRequest
        {
            public EType Type;

            public byte Value;

            public ValueChangeRequest(EType Type, byte Value)
            {
                this.Type = Type;
                this.Value = Value;
            }

            public enum EType : byte
            {
                Volume,
                Squelch,
                IfShift = 0x10
            }
        }
        #endregion

        #region " Called when an update is requested "
        public class PollRequest : ChangeRequest
        {
            public EPollType Type;
            public byte PollResult;

            public PollRequest(EPollType Type)
            {
                this.Type = Type;
            }
        }
        #endregion

        public class FlagChangeRequest : ChangeRequest
        {
            public enum EType : byte
            {
                Attenuator,
                NoiseBlanker,
                AGC,
                VSC
            }

            public EType Type;
            public bool Value;

            public FlagChangeRequest(EType Type, bool Value)
            {
                this.Type = Type;
                this.Value = Value;
            }
        }

        #region "Magic Code"

        /// <summary>
        /// Dispatches on the concrete request type. Every handler that is not overridden falls
        /// through to ExecuteRequestB, which reports not supported.
        /// </summary>
        public abstract class CallOnRequest : BaseRadio
        {
            public CallOnRequest() : base()
            {
            }

            #region " control start / stop "
            /// <summary>
            /// Sealed so that drivers override only the typed handlers below. Status goes from
            /// Queued straight to Processed, because Processing is never set here.
            /// </summary>
            public sealed override void ExecuteRequestA(ChangeRequest Request)
            {
                Request.Status = ChangeRequest.EStatus.Queued;

                if (Request == null)
                {
                    throw new ArgumentNullException("Request");
                }
                else if (Request is TuneRequest)
                {
                    ExecuteTuneRequest((TuneRequest)Request);
                }
                else if (Request is ValueChangeRequest)
                {
                    ExecuteValueChangeRequest((ValueChangeRequest)Request);
                }
                else if (Request is FlagChangeRequest)
                {
                    ExecuteFlagChangeRequest((FlagChangeRequest)Request);
                }
                else if (Request is PollRequest)
                {
                    ExecutePollRequest((PollRequest)Request);
                }
                else
                {
                    ExecuteRequestB(Request);
                }
                Request.Status = ChangeRequest.EStatus.Processed;
            }

            /// <summary>
            /// WorkerStarted runs only after the base Open has completed.
            /// </summary>
            public override void Open(ISettingsCollection Config)
            {
                base.Open(Config);
                this.WorkerStarted();
            }

            public sealed override void Close()
            {
                this.CloseA();
            }
            #endregion

            #region "Actual Execution Path"
            /// <summary>
            ///     Called when a request is executed that isn't defined below.
            /// </summary>
            /// <param name="Request"></param>
            /// <remarks>
            /// Every request that's unknown here should be treated 
            ///  as not-supported request and thus 
            ///  ChangeRequest.Result is set to ECommandResult.ERR_NOT_SUPPORTED
            ///  if you overload this and still call MyBase.ExecuteRequestB,
            ///  this is getting done for you.
            /// </remarks>
            protected virtual void ExecuteRequestB(ChangeRequest Request)
            {
                // Sets only the Result; ExecuteRequestA sets the Status afterwards.
                Request.Result = ChangeRequest.EResult.ERR_NOT_SUPPORTED;
            }

            /// <summary>
            ///     Execute a tune request.
            /// </summary>
            /// <param name="Request"></param>
            /// <remarks>
            /// Implement this method if the radio is supporting 
            ///  explicit setting frequency/modulation/filter settings.
            ///  If not, it would make more sense to call ExecuteRequestB
            ///  which sets the request's Result status to "not supported".
            /// </remarks>
            protected virtual void ExecuteTuneRequest(TuneRequest Request)
            {
                this.ExecuteRequestB(Request);
            }


            /// <summary>
            ///     Execute a value-change request.
            /// </summary>
            /// <param name="Request"></param>
            /// <remarks>
            /// Implement this method if the radio is supporting 
            ///  explicit volume/squelch ect. settings.
            ///  If not, it would make more sense to call ExecuteRequestB
            ///  which sets the request's Result status to "not supported".
            /// </remarks>
            protected virtual void ExecuteValueChangeRequest(ValueChangeRequest Request)
            {
                this.ExecuteRequestB(Request);
            }

            /// <summary>
            ///     Execute a flag-change request.
            /// </summary>
            /// <param name="Request"></param>
            /// <remarks>
            /// Implement this method if the radio is supporting 
            ///  explicit ATT/NB/AGC/etc. settings.
            ///  If not, it would make more sense to call ExecuteRequestB
            ///  which sets the request's Result status to "not supported".
            /// </remarks>
            protected virtual void ExecuteFlagChangeRequest(FlagChangeRequest Request)
            {
                this.ExecuteRequestB(Request);
            }

            /// <summary>
            ///     Execute a poll request.
            /// </summary>
            /// <param name="Request"></param>
            /// <remarks>
            /// Implement this method if the radio is supporting polling
            ///  the variable conditions. Poll requests are also sent by
            ///  the server itself so the driver will not actually have to poll 
            ///  continous, e.g. it is possible to let the DLL automatically handle
            ///  the polling and just answer these requests accordingly.
            ///  If not, it would make more sense to call ExecuteRequestB
            ///  which sets the request's Result status to "not supported".
            /// </remarks>
            protected virtual void ExecutePollRequest(PollRequest Request)
            {
                this.ExecuteRequestB(Request);
            }


            /// <summary>
            ///     Called when the worker thread has been started and is ready to accept requests.
            /// </summary>
            /// <remarks>
            /// Use this method to start worker thread that the radio should be polled.
            /// </remarks>
            protected virtual void WorkerStarted()
            {
            }

            /// <summary>
            ///     Called when the controller host is about to exit.
            /// </summary>
            /// <remarks>
            /// Use this as opportunity to release any resources and cleanly 
            ///  terminate driver threads etc.
            /// </remarks>
            protected virtual void CloseA()
            {

            }
            #endregion
        }
        #endregion
        #region "V.3"

        #region "Interface Implementation"
        /// <summary>
        /// Polls the signal first so that Signal holds the driver's latest answer. The poll's own
        /// Result is not checked, and squelch is always reported open.
        /// </summary>
        public URadioServer.Radio.Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            ExecuteRequest(new PollRequest(BaseRadio.EPollType.Signal));
            Online = this.Status == BaseRadio.EStatus.Online;
            SquelchOpen = true;
            Signal = this.Signal;            

            return Result.OK;
        }

        public URadioServer.Radio.Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.AGC:
                    // ByteToBoolean also rewrites Value to 0 or 1 through ref, so the caller sees
                    // the normalised value.
                    if (!SetRequestA(new FlagChangeRequest(FlagChangeRequest.EType.AGC, ByteToBoolean(ref Value)))) return Result.ERR_Unknown;
                    break;
                case ReceiverOptions.Attenuator:
                    if (!SetRequestA(new FlagChangeRequest(FlagChangeRequest.EType.Attenuator, ByteToBoolean(ref Value)))) return Result.ERR_Unknown;
                    break;
                case ReceiverOptions.IfShift:
                    if (!SetRequestA(new ValueChangeRequest(ValueChangeRequest.EType.IfShift, Value))) return Result.ERR_Unknown;
                    break;
                case ReceiverOptions.NoiseBlanker:
                    if (!SetRequestA(new FlagChangeRequest(FlagChangeRequest.EType.NoiseBlanker, ByteToBoolean(ref Value)))) return Result.ERR_Unknown;
                    break;
                case ReceiverOptions.Squelch:
                    if (!SetRequestA(new ValueChangeRequest(ValueChangeRequest.EType.Squelch, Value))) return Result.ERR_Unknown;
                    break;
                case ReceiverOptions.Volume:
                    if (!SetRequestA(new ValueChangeRequest(ValueChangeRequest.EType.Volume, Value))) return Result.ERR_Unknown;
                    break;
                default:
                    // Any option not listed here, such as StereoMono, is reported as unsupported.
                    return Result.ERR_Func;
            }
            return Result.OK;
        }

        /// <summary>
        /// Any nonzero value counts as on and is normalised to 1; for example, 200 becomes 1.
        /// </summary>
        private bool ByteToBoolean(ref byte Value)
        {
            if (Value == 0)
            {
                return false;
            }
            else
            {
                Value = 1;
                return true;
            }
        }

        /// <summary>
        /// A zero argument means "keep the last successfully tuned value". If nothing has been
        /// tuned yet, mode falls back to AM and filter to 15k, while a frequency still at zero is
        /// rejected. Frequencies above int.MaxValue are rejected because TuneRequest stores an int.
        /// </summary>
        public URadioServer.Radio.Result SetTuning(ref  ulong frequency, ref byte mode, ref byte filter)
        {
            //request that everything stays the same if not specified otherwise
            if (frequency == 0)
            {
                frequency = (ulong)this.pFrequency;
            }
            if (mode == 0)
            {
                mode = (byte)this.pModulation;
            }
            if (filter == 0)
            {
                filter = (byte)this.pFilter;
            }
            if (frequency == 0 || frequency > int.MaxValue)
            {
                return Result.ERR_Range;
            }
            if (mode == 0)
            {
                mode = (byte)EModulation.AM;
            }
            if (filter == 0)
            {
                filter = (byte)EFilter.Filter15K;
            }
            //try to execute the request
            TuneRequest t = new TuneRequest((int)frequency, (EModulation)mode, (EFilter)filter);
            this.ExecuteRequest(t);

            // Only a successful tune becomes the default, so a failed request never replaces the
            // remembered settings.
            if (t.Result == ChangeRequest.EResult.OK)
            {
                //save the result for a future default request
                this.pFrequency = (int)frequency;
                this.pModulation = (EModulation)mode;
                this.pFilter = (EFilter)filter;
                return Result.OK;
            }
            else  if (t.Result == ChangeRequest.EResult.ERR_NOT_SUPPORTED)
            {
                return Result.ERR_Func;
            }
            else if (t.Result == ChangeRequest.EResult.ERR_OFFLINE)
            {
                return Result.ERR_Offline;
            }
            else if (t.Result == ChangeRequest.EResult.ERR_OUT_OF_RANGE)
            {
                return Result.ERR_Range;
            }
            else
                return Result.ERR_Unknown;
        }

        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        private ReceiverCapabilities _Capabilities = new ReceiverCapabilities();

        public BaseRadio()
        {
            // Fixed capability tables whose keys must match the EModulation and EFilter values.
            this._Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(10000, 1300000000) };
            this._Capabilities.Filters.Clear();
            this._Capabilities.Filters.Add(3, "3k");
            this._Capabilities.Filters.Add(6, "6k");
            this._Capabilities.Filters.Add(15, "15k");
            this._Capabilities.Filters.Add(50, "50k");
            this._Capabilities.Filters.Add(230, "230k");
            this._Capabilities.Modes.Clear();
            this._Capabilities.Modes.Add(1, "AM");
            this._Capabilities.Modes.Add(2, "WFM");
            this._Capabilities.Modes.Add(3, "NFM");
            this._Capabilities.Modes.Add(4, "LSB");
            this._Capabilities.Modes.Add(5, "USB");
            this._Capabilities.Modes.Add(6, "CW");
        }

        private ISettingsCollection _Configuration;

        public void Configure(ISettingsCollection Config)
        {
            this._Configuration = Config;
        }

        /// <summary>
        /// Opens with whatever settings Configure stored last.
        /// </summary>
        public void Open()
        {
            this.Open(this._Configuration);
        }

        /// <summary>
        /// A new array is built on every read, with values duplicating EFilter.
        /// </summary>
        public byte[] AvailableFilters
        {
            get { return new byte[] { 3, 6, 15, 50, 230 }; }
        }

        public byte[] AvailableModes
        {
            get { return new byte[] { 1, 2, 3, 4, 5, 6 }; }
        }

        public ReceiverCapabilities Capabilities
        {
            get { return this._Capabilities; }
        }

        public string RadioText
        {
            get { return null; }
        }
        #endregion

        /// <summary>
        /// Subscriptions to these two events are discarded, so the events are never raised.
        /// </summary>
        event EventHandler<AvailableModesChangedEventArgs> URadioServer.Radio.IReceiver.AvailableModesChanged
        {
            add { }
            remove { }
        }

        event EventHandler<RadioTextChangedEventArgs> URadioServer.Radio.IReceiver.RadioTextChanged
        {
            add { }
            remove { }
        }
        #endregion
        #endregion
    }
}
