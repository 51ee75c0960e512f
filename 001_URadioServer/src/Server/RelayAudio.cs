/*
 * Pushes audio from one encoder to a stream relay server over TCP. The constructor connects and
 * writes 'V'. It then sends a 4-byte length in the machine's byte order, followed by a PML
 * dictionary holding the node ID, receiver ID and mountpoint. It registers with the encoder only
 * if the server answers with byte 1, after which the encoder hands each block to SendAudioBlock.
 */
using UCIS.Net;
using UCIS.Pml;

namespace URadioServer
{
	class RelayAudioStream : IStreamTarget
	{
		private AudioEncoder Encoder;
		private TCPStream Stream;
		public RelayAudioStream(ReceiverManager Server, AudioEncoder Encoder, string Host, int Port)
		{
			this.Encoder = Encoder;
			System.Net.Sockets.Socket Socket = null;
			Logger.LogA("Connecting to stream relay server at " + Host + ":" + Port.ToString());
			try
			{
				Socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
				Socket.Connect(Host, Port);
				if (!Socket.Connected)
					return;
				Stream = new TCPStream(Socket);
				Stream.WriteByte((byte)'V');
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
				{
					PmlBinaryWriter mw = new PmlBinaryWriter(ms);
					mw.WriteMessage(new PmlDictionary
					{
						{ "AUTH", new PmlBinary(Server.Server.NodeID.ToByteArray()) },
						{ "RID", Server.ID },
						{ "Q", Encoder.Mountpoint },
					});
					Stream.Write(System.BitConverter.GetBytes((int)ms.Length), 0, 4);
					ms.WriteTo(Stream);
				}
				if (Stream.ReadByte() != 1)
				{
					Stream.Close();
					return;
				}
				// A write that stalls beyond 2.5 seconds throws, so SendAudioBlock's handler
				// detaches a stalled relay.
				Stream.WriteTimeout = 2500;
				Encoder.AddListener(this);
			}
			catch(System.Exception ex)
			{
				if (Socket != null)
					Socket.Close();
				Encoder.RemoveListener(this);
				Logger.LogA(ex);
			}
		}
		public void Close()
		{
			Stream.Close();
		}
		public void SendEmptyPacket()
		{
			SendAudioBlock(new byte[0], 0);
		}
		public void SendAudioBlock(byte[] Data, int Length)
		{
			try
			{
				Stream.Write(Data, 0, Length);
			}
			catch (System.Exception ex)
			{
				// Any write failure is final: totals and per-second averages over the stream's age
				// are logged, the listener is removed and the connection closed.
				Logger.LogA("Exception in relay audio stream SendAudioBlock: " + ex.Message);
				Logger.LogA("Closed relay audio stream, sent: " + Stream.BytesWritten.ToString() + " bytes (average: " + System.Math.Round(Stream.BytesWritten / Stream.Age.TotalSeconds).ToString() + " bytes/sec), received: " + Stream.BytesRead.ToString() + " bytes (average: " + System.Math.Round(Stream.BytesRead / Stream.Age.TotalSeconds).ToString() + " bytes/sec)");
				Encoder.RemoveListener(this);
				Stream.Close();
			}
		}
	}
}
