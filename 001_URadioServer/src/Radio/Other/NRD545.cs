/*
 * Drives a receiver over a serial link with short text commands, extending NRD525 with this
 * model's band, three filter widths and a relabelled USBN mode. SetTuning fills zero arguments
 * from the last stored state and snaps the filter to a supported width. It then checks the
 * frequency and mode, sends the filter, frequency and mode commands, and only then stores the new
 * state. GetStatus polls signal and squelch with query-and-reply pairs and reports failure as
 * offline, not as an error result.
 */
using System;

using URadioServer;
using URadioServer.Radio;
using URadioServer.Serial;

namespace URadioServer.Serial
{
	public enum Mode : byte { AM = 1, WFM, NFM, LSB, USB, CW, FM, USBN }
}

namespace Radio.Other
{
	public class NRD545 : NRD525
	{
		public NRD545()
		{
			Capabilities.Bands = new [] { new FrequencyRange(100000, 29999999) };
			_AvailableFilters = new byte[] { 6, 15, 50 };

			// On this model the USBN slot is labelled "AMS"; SetTuning sends mode code 6 for it.
			Capabilities.Modes[(byte)Mode.USBN] = "AMS";
		}

		public override URadioServer.Radio.Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
		{
			if (frequency == 0) frequency = _Frequency;
			if (mode == 0) mode = _Mode;
			if (filter == 0) filter = _Filter;

			byte nr_mode = 0;
			byte nr_filter = 0;

			// The filter snaps down to the nearest width. For example, 30 becomes 15 (sent as 1),
			// 10 becomes 6 (sent as 2) and 80 becomes 50 (sent as 0).
			if (filter < 15)
			{
				nr_filter = 2;
				filter = 6;
			}
			else if (filter < 50)
			{
				nr_filter = 1;
				filter = 15;
			}
			else
			{
				filter = 50;
				nr_filter = 0;
			}

			
			// This check runs after the filter snapping, so a rejected call has already rewritten
			// the caller's ref filter and any zero arguments.
			if (frequency < 100e3 || frequency > 29999999) return Result.ERR_Range;
			

			switch (mode)
			{
				case (byte)Mode.WFM: nr_mode = 1; break;
				case (byte)Mode.NFM: nr_mode = 2; break;
				case (byte)Mode.FM: nr_mode = 3; break;
				case (byte)Mode.USB: nr_mode = 4; break;
				case (byte)Mode.LSB: nr_mode = 5; break;
				case (byte)Mode.CW: nr_mode = 9; break;
				case (byte)Mode.AM: nr_mode = 0; break;
				case (byte)Mode.USBN: nr_mode = 6; break;
				
				default: return Result.ERR_Range;
			}
			SendCommand("B", nr_filter.ToString());
			SendCommand("F", frequency.ToString("0000000000"));
			SendCommand("D", nr_mode.ToString());

			// The stored state changes only after all three commands are sent, so a rejected call
			// leaves it as it was.
			_Frequency = frequency;
			_Mode = mode;
			_Filter = filter;

			return Result.OK;
		}


		public override Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
		{
			// Clearing stale input first keeps each ReadLine paired with the query just sent.
			COM.DiscardInBuffer();

			try
			{
				SendCommand("M");
				string line = COM.ReadLine();
				// Replies start with a one-character prefix, so parsing begins at index 1. A bad
				// S-meter reply is only logged and leaves Online true.
				if (!byte.TryParse(line.Substring(1), out Signal))
					Logger.Log("NRD545.GetStatus: failed to parse S-meter response: "+line);

				SendCommand("Q");
				line = COM.ReadLine();
				SquelchOpen = (line[1] != '0');

				Online = true;
			}
			catch (Exception ex)
			{
				Logger.Log("NRD545.GetStatus: "+ex.Message);
				Online = false;
			}

			return Result.OK;
		}

		public override Result SetOption(ReceiverOptions Option, ref byte Value)
		{
			switch (Option)
			{
				case ReceiverOptions.NoiseBlanker:
					// Values above 2 fall back to 0.
					if (Value > 2) Value = 0;
					SendCommand("N", Value.ToString());
					return Result.OK;
			}
			return base.SetOption(Option, ref Value);
		}
	}
}
