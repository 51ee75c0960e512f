/*
 * Adapts the inherited PCR1000 driver to a receiver with fewer filters, modes and options.
 * SetCapabilities lets the base fill the capability tables, then replaces the filter table, the
 * mode table and the option list. CheckModeAndFilters limits which filter widths each mode may
 * use. SetOption hands only a fixed set of options to the base and rejects every other one.
 */
using URadioServer;
using URadioServer.Radio;

namespace Radio.Icom {
    public class PCR100 : PCR1000 {
        protected override void SetCapabilities( ReceiverCapabilities Capabilities ) {
            // The base runs first so its other capability fields stay set; the Clear calls that
            // follow drop its filter and mode entries so only the ones added here remain.
            base.SetCapabilities( Capabilities );
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add( 6, "6kHz" );
            Capabilities.Filters.Add( 15, "15kHz" );
            Capabilities.Filters.Add( 50, "50kHz" );
            Capabilities.Filters.Add( 230, "230kHz" );
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add( (byte)EModulation.AM, "AM" );
            Capabilities.Modes.Add( (byte)EModulation.NFM, "NFM" );
            Capabilities.Modes.Add( (byte)EModulation.WFM, "WFM" );
            Capabilities.Options = new ReceiverOptions[] {
                ReceiverOptions.AGC,
                ReceiverOptions.Attenuator,
                ReceiverOptions.Filter,
                ReceiverOptions.Frequency,
                ReceiverOptions.Mode,
                ReceiverOptions.NoiseBlanker,
                ReceiverOptions.Signal,
                ReceiverOptions.Squelch,
                ReceiverOptions.Volume
            };
        }
        /// <summary>
        /// Returns the filter widths allowed for the requested mode. Any other mode is rewritten
        /// through ref to AM, so the caller sees the mode actually used; for example, a USB request
        /// returns {6, 15} and mode becomes AM.
        /// </summary>
        protected override byte[] CheckModeAndFilters( ref byte mode ) {
            switch ((EModulation)mode)
            {
                case EModulation.AM:
                    return new byte[] { 6, 15 };
                case EModulation.NFM:
                    return new byte[] { 6, 15, 50 };
                case EModulation.WFM:
                   return new byte[] { 50, 230 };
                
                default:
                    mode = (byte)EModulation.AM;
                    return new byte[] { 6, 15 };

            } 
            

        }
        /// <summary>
        /// Only these six options reach the base implementation; every other option returns
        /// ERR_Func and nothing is sent.
        /// </summary>
        public override Result SetOption( ReceiverOptions Option, ref byte Value ) {
            switch ( Option ) {
            case ReceiverOptions.Volume:
            case ReceiverOptions.Squelch:
            case ReceiverOptions.Attenuator:
            case ReceiverOptions.AGC:
            case ReceiverOptions.NoiseBlanker:
            case ReceiverOptions.VSC:
                return base.SetOption( Option, ref Value );
            default:
                return Result.ERR_Func;
            }
        }
    }
}
