/*
 * Streams live audio over HTTP or a websocket by registering a Client as a listener on an
 * AudioEncoder. The encoder pushes data through SendAudioBlock. ServeRequest uses a fixed receiver
 * and encoder and takes the session from the query string. HandleHTTPAudioStreamRequest instead
 * parses a path /audio/s/<sid>[/<name>] or /gtwsaudio/s/<sid>[/<name>] to choose the receiver,
 * encoder and transport. A Client links itself to its GTController user so that encoders can be
 * switched. Any write failure closes the client and detaches it.
 */
using URadioServer;
using URadioServer.Radio;
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using UCIS.Net.HTTP;
using UCIS.Net;

namespace URadioServer
{
	class HTTPAudioStream : IHTTPContentProvider
	{
        AudioEncoder Encoder;
        ReceiverManager Server;

        public HTTPAudioStream(ReceiverManager Server, AudioEncoder Encoder)
		{
			this.Server = Server;
			this.Encoder = Encoder;
		}

        public void ServeRequest(HTTPContext context)
        {
            IRadioUser user = null;
            // e.g. query "sid=abc" looks up session "abc"; the first matching user is used,
            // otherwise the stream is anonymous.
            if (context.RequestQuery != null && context.RequestQuery.StartsWith("sid="))
            {
                IRadioUser[] l = Server.GetUsersBySession(context.RequestQuery.Substring(4));
                if (l.Length > 0) user = l[0];
            }
            // No reference is kept here; the Client registers itself with the encoder in its
            // constructor.
            new Client(context, Server, Encoder, user, false);
        }


        public static void HandleHTTPAudioStreamRequest(ServerManager server, HTTPContext context)
        {
            string[] t = context.RequestPath.Split('/');
            // e.g. "/audio/s/abc/high" splits into "", "audio", "s", "abc", "high"; the empty
            // first part requires a leading '/'. Because && binds tighter than ||, the check is
            // (neither audio nor gtwsaudio) or the third part is not "s".
            if (t.Length < 4 || t[0].Length != 0 || (t[1] != "audio" && t[1] != "gtwsaudio" || t[2] != "s")) { context.SendErrorResponse(400); return; };
            string Name = t.Length > 4 ? t[4] : null;
            string sid = t[3];
            IRadioUser user = null;
            ReceiverManager r = null;

            // With a session id, the receiver of the first user found wins. An empty id gives
            // anonymous access to the first receiver. An unknown id leaves r null and gets a 403.
            if (sid.Length > 0)
            {
                foreach (ReceiverManager r2 in server.Receivers)
                {
                    IRadioUser[] l = r2.GetUsersBySession(sid);
                    if (l != null && l.Length > 0)
                    {
                        user = l[0];
                        r = user.Receiver;
                        break;
                    }
                }
            }
            else if (server.Receivers != null && server.Receivers.Count > 0)
            {
                r = server.Receivers[0];
            }

            if (r == null) { context.SendErrorResponse(403); return; }

            // Defaults to the first encoder; a name matches either Name or Mountpoint, and the
            // last match in the list wins.
            AudioEncoder e = r.Audio.Encoders[0];
            if (Name != null)
                foreach (AudioEncoder ae in r.Audio.Encoders)
                    if (ae.Name == Name || ae.Mountpoint == Name)
                        e = ae;

            if (t[1] == "audio")
            {
                new Client(context, r, e, user, false);
                return;
            }

            if (t[1] == "gtwsaudio")
            {
                new Client(context, r, e, user, true);
            }
        }

		public class Client : IStreamTarget
		{
			System.IO.Stream Stream;
			AudioEncoder Encoder;
			public IRadioUser User;
            private ReceiverManager Server;

            public Client(HTTPContext context, ReceiverManager Server, AudioEncoder Encoder, IRadioUser User, bool websocket)
            {
                if (User == null) { Server.Log("Starting audio stream for unidentified user"); }
                else Server.Log("Starting audio stream for user " + User.Name);

                if (websocket)
                {
                    Stream = new WebSocketPacketStream(context);
                }
                else
                {
                    // Plain HTTP is answered as 1.0 with status 200, and the content type depends
                    // on the encoder type. Raw audio then follows on the direct stream.
                    context.HTTPVersion = 10;
                    context.SendStatus(200);
                    if (Encoder.Encoder == AudioEncoder.EncoderType.AAC) context.SendHeader("Content-Type", "audio/aac");
                    else if (Encoder.Encoder == AudioEncoder.EncoderType.OGG) context.SendHeader("Content-Type", "audio/ogg");
                    else context.SendHeader("Content-Type", "audio/mpeg");
                    Stream = context.GetDirectStream();
                }

				this.Encoder = Encoder;
				this.User = User;
				this.Server = Server;
				if (context.TCPStream != null)
				{
					// The client is stored as the connection's tag, and writes use a 512 KiB
					// (0x80000 bytes) buffer with a 1000 ms timeout.
					context.TCPStream.Tag = this;
					context.TCPStream.NoDelay = false;
					context.TCPStream.WriteBufferSize = 0x80000;
					context.TCPStream.WriteTimeout = 1000;
				}

                // Lets the controller reach this stream, e.g. to switch encoders.
                if (User != null && User is GTController)
                    (User as GTController).AudioStream = this;

 				// Registration comes last, once the stream and fields are ready, so blocks only
 				// reach a fully built client.
 				Encoder.AddListener(this);
			}

			public void Close()
			{
				Stream.Close();
			}

            public bool SwitchEncoder(int i)
            {
                // An out-of-range index returns false and keeps the current encoder.
                if (i < 0 || i >= Server.Audio.Encoders.Length) return false;
                AudioEncoder ne = Server.Audio.Encoders[i];
                // The client leaves the old encoder before joining the new one, so it never
                // receives blocks from both.
                if (Encoder != null) { Encoder.RemoveListener(this); Encoder = null; }
                Encoder = ne;
                Encoder.AddListener(this);
                return true;
            }

			public void SendEmptyPacket() { SendAudioBlock(new Byte[0], 0); }
			public void SendAudioBlock(byte[] Data, int Length)
			{
				try
				{
					Stream.Write(Data, 0, Length);
				}
				catch (Exception ex)
				{
                    // Socket errors are treated as ordinary disconnects and not printed; any
                    // exception closes the client.
                    if(!(ex is SocketException))
					    Console.WriteLine("Exception in SendAudioBlock: " + ex.ToString());
					CloseInt();
				}
			}

			void CloseInt()
			{
                // Statistics are logged only for a TCPStream; averages are bytes divided by age in
                // seconds, e.g. 1,280,000 bytes over 80 s gives 16000 bytes/sec.
                TCPStream tcps = Stream as TCPStream;
                if (tcps != null)
                    Server.Log("Closed audio stream, sent: " + tcps.BytesWritten + " bytes (average: "
                        + Math.Round(tcps.BytesWritten / tcps.Age.TotalSeconds) + " bytes/sec), received: " + tcps.BytesRead + " bytes (average: "
                        + Math.Round(tcps.BytesRead / tcps.Age.TotalSeconds) + " bytes/sec)" );
                
                // The link is cleared only if it still points to this client, so a newer stream
                // set on the same controller is kept.
                if (User != null && User is GTController && ((User as GTController).AudioStream == this))
                    (User as GTController).AudioStream = null;

                Encoder.RemoveListener(this);
				Stream.Close(); 
			}
		}
	}
}
