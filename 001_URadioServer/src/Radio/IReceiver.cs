using System;
using System.IO.Ports;
using URadioServer.DraleTor;

namespace URadioServer.Radio
{
	/// <summary>
	/// A interface for a radio module (receiver).
	/// </summary>
	public interface IReceiver
	{
		/// <summary>
		/// Configures the object.
		/// </summary>
		/// <param name="Config">Settings Collection.</param>
		void Configure(ISettingsCollection Config);

		/// <summary>
		/// Opens communications to the hardware
		/// </summary>
		void Open();

		/// <summary>
		/// Closes communications to the hardware
		/// </summary>
		void Close();

		/// <summary>
		/// Reads the receiveres capabilities.
		/// </summary>
		ReceiverCapabilities Capabilities { get; }

		/// <summary>
		/// Changes tuning parameters.
		/// </summary>
		/// <param name="frequency">Frequency</param>
		/// <param name="mode">Mode</param>
		/// <param name="filter">Filter</param>
		/// <returns>OpCode result</returns>
		Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter);

		/// <summary>
		/// Sets receiver effects.
		/// </summary>
		/// <param name="option">Option</param>
		/// <param name="value">Value of this option</param>
		/// <returns>OpCode result</returns>
		Result SetOption(ReceiverOptions option, ref byte value);

		/// <summary>
		/// Reads the receiveres available modes.
		/// </summary>
		byte[] AvailableModes { get; }

		/// <summary>
		/// Raised by the receiver when the available modes change.
		/// </summary>
		event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

		/// <summary>
		/// Reads the receiveres available filters.
		/// </summary>
		byte[] AvailableFilters { get; }

		/// <summary>
		/// Reads the receiveres RadioText/callsign.
		/// </summary>
		string RadioText { get; }

		/// <summary>
		/// Raised by the receiver when the RadioText changes.
		/// </summary>
		event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		/// <summary>
		/// Reload radio text.
		/// </summary>
		/// <returns>OpCode result</returns>
		Result ChangeRadioText();

		/// <summary>
		/// Reads the receiver status.
		/// </summary>
		/// <param name="online">Online?</param>
		/// <param name="squelchOpen">Squelch open?</param>
		/// <param name="signal">Sigal strength</param>
		/// <returns>OpCode result</returns>
		Result GetStatus(ref bool online, ref bool squelchOpen, ref byte signal);
	}
}
