/*
 * Numeric node and receiver status codes sent to the hub, and two special user levels.
 */
namespace URadioServer.DraleTor
{
	internal enum GTReceiverStatus : byte
	{
		Offline = 0,
		Online = 1,
		Starting = 10,
		Stopped = 11,
		Error = 12,
		ReceiverOffline = 13,
		New = 14,
	}

	internal enum GTLevels : sbyte
	{
		Player = 36,
		Listener = 37,
	}
}
