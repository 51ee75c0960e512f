/*
 * Defines one-byte codes that identify receiver settings, with related codes grouped into separate
 * numeric ranges.
 */
namespace URadioServer.Radio
{
    /// <summary>
    /// The byte base type means any code added here must stay within 0 to 255.
    /// </summary>
    public enum ReceiverOptions : byte
    {
        Frequency = 50,
        Mode = 51,
        Filter = 52,

        Volume = 1,
        Squelch = 2,
        IfShift = 3,
        RfGain = 4,
        CWOffset = 5,

        Attenuator = 100,
        AGC = 101,
        NoiseBlanker = 102,
        VSC = 103,
        StereoMono = 104,
        AudioFilter = 105,
        AudioSquelch = 106,

        DRM = 150,
        AntennaRotation = 151,
        AntennaSwitch = 152,

        RadioText = 200,
        Signal = 201,
    }
}
