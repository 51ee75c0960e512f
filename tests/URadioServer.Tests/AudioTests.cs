/*
 * Integration tests that follow the server's audio from capture to MP3 output. The SoundCard
 * fixture turns espeak-ng speech into raw files that alsa-lib plays as capture devices. Each test
 * starts a Node with receiver settings and fetches audio over plain HTTP, WebSocket or the hub's
 * relay. It then checks the MP3 frame headers and the decoded loudness. Listen waits until STATUS
 * reports no active encoders, so a following request starts only after the earlier stream has
 * ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using HubStandIn;
using UCIS.Pml;
using Xunit;

namespace URadioServer.Tests
{
	/// <summary>
	/// The sound card stand-in: alsa-lib's own "type file" PCM reads a raw file of espeak-ng speech (44100 Hz, 16 bit).
	/// Device "speech" is mono; device "left" is stereo with the speech on the left and silence on the right.
	/// ALSA_CONFIG_PATH adds this asoundrc to alsa.conf, for this process and the servers it starts.
	/// </summary>
	public sealed class SoundCard : IDisposable
	{
		/// <summary>
		/// A fresh GUID gives each fixture its own directory, so runs side by side do not share
		/// files.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "urs-sound-" + Guid.NewGuid().ToString("N"));

		public SoundCard()
		{
			Directory.CreateDirectory(Dir);
			// sox turns the WAV into headerless signed 16-bit 44100 Hz samples. "channels 1" gives
			// the mono file. "remix 1 0" gives two channels: input channel 1 on the left and
			// silence (0) on the right.
			Run("espeak-ng", "-w " + Dir + "/speech.wav \"This is the radio receiver. One, two, three, four, five.\"");
			Run("sox", Dir + "/speech.wav -r 44100 -b 16 -e signed -t raw " + Dir + "/speech.raw channels 1");
			Run("sox", Dir + "/speech.wav -r 44100 -b 16 -e signed -t raw " + Dir + "/left.raw remix 1 0");
			// Doubled braces are literal braces for string.Format. The null slave discards
			// playback, and infile supplies the capture data.
			string pcm = "pcm.{0} {{ type file slave.pcm null file \"/dev/null\" infile \"{1}\" format raw }}\n";
			File.WriteAllText(Dir + "/asoundrc", string.Format(pcm, "speech", Dir + "/speech.raw") + string.Format(pcm, "left", Dir + "/left.raw"));
			// Set in this process's environment, so servers started later inherit it through
			// Process.Start.
			Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", "/usr/share/alsa/alsa.conf:" + Dir + "/asoundrc");
		}

		public static void Run(string program, string args)
		{
			// When the 30 s wait times out, && stops before ExitCode is read, because ExitCode
			// throws while the process still runs. The assert message is the command line.
			using (Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false }))
				Assert.True(p.WaitForExit(30000) && p.ExitCode == 0, program + " " + args);
		}

		public void Dispose()
		{
			// Cleanup failures are ignored so that they cannot fail the test run.
			try { Directory.Delete(Dir, true); } catch { }
		}
	}

	public class AudioTests : IClassFixture<SoundCard>
	{
		/// <summary>
		/// Taking the fixture makes xUnit build the sound card, and so set ALSA_CONFIG_PATH, before
		/// the first test of this class. The instance itself is not kept.
		/// </summary>
		public AudioTests(SoundCard card) { }

		static Dictionary<string, string> Receiver(params string[] kv)
		{
			// The defaults are a Dummy radio and capture from the mono "speech" device. The kv
			// pairs override or add keys, and an odd count throws at kv[i + 1].
			var d = new Dictionary<string, string> { { "Radio.Driver", "Radio.Other.dll" }, { "Radio.Type", "Dummy" }, { "Recorder.ALSA.Device", "speech" } };
			for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
			return d;
		}

		/// <summary>Sends a GET on Server.Port; returns the stream after the response head, and the status line.</summary>
		static NetworkStream Open(int port, string path, out string status, string headers = "")
		{
			// The 10 s receive timeout makes a stalled server fail the read instead of hanging the
			// test.
			var tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
			NetworkStream s = tcp.GetStream();
			byte[] req = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.0\r\n" + headers + "\r\n");
			s.Write(req, 0, req.Length);
			var head = new StringBuilder();
			while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
			// The status line is the text before the first CR, e.g. "HTTP/1.0 200 OK".
			status = head.ToString().Split('\r')[0];
			return s;
		}

		/// <summary>Takes this many bytes of an audio stream, closes it and waits until the recorder is idle again.</summary>
		static byte[] Listen(Node node, string path, int bytes)
		{
			string status;
			using (NetworkStream s = Open(node.Port, path, out status))
			{
				Assert.Equal("HTTP/1.0 200 OK", status);
				// ReadBytes returns fewer bytes when the stream ends early, which the next assert
				// catches.
				byte[] data = new BinaryReader(s).ReadBytes(bytes);
				Assert.Equal(bytes, data.Length);
				s.Close();
				// Polls at most 100 × 100 ms = 10 s, then returns even if encoders are still
				// active.
				for (int i = 0; i < 100 && node.Recv(new PmlString("STATUS")).GetChild("ActiveEncoders").ToInt32() > 0; i++) Thread.Sleep(100);
				return data;
			}
		}

		/// <summary>An MP3 (layer III) frame header at d[i]: {sample rate, kbit/s, channels, frame length}; null if there is none.</summary>
		static int[] Header(byte[] d, int i)
		{
			// Needs 4 bytes. Mask 0xE6 must give 0xE2: the three sync bits are set and the layer
			// bits are 01, which is layer III.
			if (i + 4 > d.Length || d[i] != 0xFF || (d[i + 1] & 0xE6) != 0xE2) return null;
			int version = (d[i + 1] >> 3) & 3, bitrate = d[i + 2] >> 4, rate = (d[i + 2] >> 2) & 3;
			// Version 1 is reserved; 3 is MPEG-1, 2 is MPEG-2 and 0 is MPEG-2.5. Bitrate index 0
			// (free format), index 15 and rate index 3 are refused.
			if (version == 1 || bitrate == 0 || bitrate == 15 || rate == 3) return null;
			// The base rate is halved for MPEG-2 and quartered for MPEG-2.5, e.g. index 0 gives
			// 44100, 22050 or 11025.
			rate = new[] { 44100, 48000, 32000 }[rate] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
			bitrate = (version == 3 ? new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 } : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 })[bitrate];
			// Channel mode 3 is mono. Length = 144000·kbit/s / rate, or 72000·… for MPEG-2/2.5,
			// plus the padding bit, e.g. 72000·32/22050 = 104 bytes (105 when padded), and
			// 144000·128/44100 = 417.
			return new[] { rate, bitrate, (d[i + 3] >> 6) == 3 ? 1 : 2, (version == 3 ? 144000 : 72000) * bitrate / rate + ((d[i + 2] >> 1) & 1) };
		}

		/// <summary>Where the first MP3 frame (of that sample rate, if given) starts that two more frames follow; -1 if none.</summary>
		static int First(byte[] d, int rate = 0)
		{
			for (int i = 0; i < d.Length; i++)
			{
				// Three headers must chain, each at the previous start plus its frame length, so
				// that stray 0xFF bytes are not taken for a frame. Header returns null past the
				// end, which ends the chain.
				int[] f = Header(d, i), g = f == null ? null : Header(d, i + f[3]);
				if (g != null && Header(d, i + f[3] + g[3]) != null && (rate == 0 || f[0] == rate)) return i;
			}
			return -1;
		}

		/// <summary>{sample rate, kbit/s, channels} of the frame First finds; null if none.</summary>
		static int[] Mp3(byte[] d, int rate = 0)
		{
			int i = First(d, rate);
			// Take(3) drops the frame length.
			return i < 0 ? null : Header(d, i).Take(3).ToArray();
		}

		/// <summary>Decodes the MP3 with the lame program; the loudest sample, 0..1.</summary>
		static double Peak(byte[] mp3)
		{
			string f = Path.GetTempFileName();
			// When First finds nothing it returns -1, and Max keeps the whole stream.
			File.WriteAllBytes(f, mp3.Skip(Math.Max(0, First(mp3))).ToArray()); // a stream joined mid-frame can make lame lock onto a false header
			// -t writes the decoded samples with no WAV header, so every 2 bytes read below are
			// one 16-bit sample.
			SoundCard.Run("lame", "--decode --mp3input --quiet -t " + f + " " + f + ".raw");
			byte[] pcm = File.ReadAllBytes(f + ".raw");
			File.Delete(f);
			File.Delete(f + ".raw");
			// The decoded PCM should far exceed the compressed size; a shorter output means lame
			// produced little or nothing.
			Assert.True(pcm.Length > mp3.Length, "MP3 did not decode");
			int peak = 0;
			// The int cast lets Abs(-32768) give 32768, which the division turns into 1.0.
			for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
			return peak / 32768.0;
		}

		static XmlClient Login(Node node)
		{
			return XmlClient.Login(node.Port, "alice1");
		}

		/// <summary>A chat command, then a PING whose PONG tells that the command was handled.</summary>
		static void Say(XmlClient client, string text)
		{
			client.Send("<CHAT>" + text + "</CHAT>");
			client.Send("<PING />");
			client.ReadUntil("PONG");
		}

		[Fact]
		public void AlsaCapturesTheDeviceAndItsThreadEndsWithTheReceiver()
		{
			Thread capture;
			using (var node = new Node(Receiver("Audio.Channels", "2", "Audio.Rate", "22050")).Online())
			{
				// Capture is stereo at 22050 Hz, but the low encoder is expected to give 11025 Hz,
				// 16 kbit/s mono.
				byte[] mp3 = Listen(node, "/audio/1/low", 8000);
				Assert.Equal(new[] { 11025, 16, 1 }, Mp3(mp3));
				Assert.True(Peak(mp3) > 0.2);
				// The log records the capture settings: sri=22050 and c=2.
				Assert.Matches("sri=22050 .*, c=2 ", File.ReadAllText(Path.Combine(node.Dir, "Log.txt")));
				// Reads the private "thread" field by reflection before the node is disposed, so
				// Join can check that it ended afterwards. If the field is renamed, GetField gives
				// null and GetValue throws.
				capture = (Thread)typeof(global::Recorder.ALSA.Recorder).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(node.Server.Receivers[0].Recorder);
			}
			Assert.True(capture.Join(5000), "the capture thread still runs");
		}

		[Fact]
		public void OssRecorderIsChosenByDriverAndListsItsDevices()
		{
			using (var node = new Node(config: "Recorder.Driver=Recorder.OSS.dll\n").Online())
			{
				PmlElement settings = node.Recv(new PmlString("CONF_RECORDER_CONFIG"));
				Assert.Equal("SelectText", settings.GetChild("Recorder.OSS.Device").GetChild("Type").ToString());
				Assert.Contains("Recorder.OSS.CaptureSub Idle", File.ReadAllText(Path.Combine(node.Dir, "Log.txt")));
			}
		}

		[Fact]
		public void ChannelModeAndAudioCommandsChangeWhatTheEncodersGet()
		{
			using (var node = new Node(Receiver("Recorder.ALSA.Device", "left", "Audio.Channels", "22")).Online())
			using (XmlClient alice = Login(node))
			{
				// On the "left" device with Audio.Channels 22 the stream is near silent, which the
				// assert message reads as the right channel.
				Assert.True(Peak(Listen(node, "/audio/medium", 20000)) < 0.01, "right channel is silent");
				Say(alice, "/audio downmix 2");
				double left = Peak(Listen(node, "/audio/medium", 20000));
				Assert.True(left > 0.2);
				Say(alice, "/audio downmix 1");
				double mix = Peak(Listen(node, "/audio/medium", 20000));
				// Mixing the speech with the silent side should give about half of the
				// left-channel peak, e.g. 0.5 becoming 0.25. Volume 200 should double it back to
				// near 0.5.
				Assert.InRange(mix / left, 0.35, 0.65);
				Say(alice, "/audio volume 200");
				Assert.InRange(Peak(Listen(node, "/audio/medium", 20000)) / left, 0.8, 1.2);
			}
		}

		[Fact]
		public void LameLibraryEncodesEachEncoderWithItsDefaultsOptionsAndMountpoint()
		{
			// The talk encoder's options give 16000 Hz at 24 kbit/s; the unknown --bogus is only
			// logged. The requests use both "/audio/x" and "/audio/1/x" paths and the name
			// "medium" for med.
			using (var node = new Node(Receiver("Audio.Encoders", "low,med,high,talk", "Audio.Encoders.talk.Options", "-b 24 --resample 16 --bogus",
				"Audio.Encoders.talk.Mountpoint", "/audio/talk")).Online())
			{
				Assert.Equal(new[] { 11025, 16, 1 }, Mp3(Listen(node, "/audio/low", 2000)));
				Assert.Equal(new[] { 22050, 32, 1 }, Mp3(Listen(node, "/audio/1/medium", 2000)));
				Assert.Equal(44100, Mp3(Listen(node, "/audio/high", 2000))[0]);
				Assert.Equal(new[] { 16000, 24, 1 }, Mp3(Listen(node, "/audio/1/talk", 2000)));
				Assert.Contains("Receiver 1: AudioEncoder: Invalid lame command line option: --bogus", File.ReadAllText(Path.Combine(node.Dir, "Log.txt")));
			}
		}

		[Fact]
		public void LameProgramEncodesWhenTheLibraryIsAbsent()
		{
			// URadioServer.exe in its own mono, as README runs it; a dllmap in MONO_CONFIG hides libmp3lame, so the lame program encodes.
			string dir = Path.Combine(Path.GetTempPath(), "urs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(dir + "/hub.cfg", "Node." + Node.NodeID + ".Receivers=1\nReceiver.1.Radio.Driver=Radio.Other.dll\nReceiver.1.Radio.Type=Dummy\n" +
				"Receiver.1.Recorder.ALSA.Device=speech\nReceiver.1.Audio.Encoders.low.Options=--vbr\n");
			File.WriteAllText(dir + "/URadioServer.cfg", "NodeID=" + Node.NodeID + "\nServer.Port=18090\nServer.UPnP=0\nRecorder.Driver=Recorder.ALSA.dll\n");
			// Replacing the closing tag puts the dllmap inside <configuration>.
			File.WriteAllText(dir + "/mono.config", File.ReadAllText("/etc/mono/config").Replace("</configuration>", "<dllmap dll=\"libmp3lame.so.0\" target=\"libmp3lame-absent.so\"/></configuration>"));
			var hub = new Hub(dir + "/hub.cfg") { Print = delegate { } };
			hub.Start(9393);
			var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "URadioServer.exe")) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
			start.EnvironmentVariables["MONO_CONFIG"] = dir + "/mono.config";
			Process server = Process.Start(start);
			// Reading the redirected output keeps the child from blocking on a full pipe.
			server.BeginOutputReadLine();
			try
			{
				// Waits up to 30 s until the hub has recorded a receiver Status message with
				// Status 1, before asking for audio.
				Assert.NotNull(hub.WaitMessage(m => Node.IsReceiverMessage(m, "Status") && m.GetChild("MSG").GetChild("Status").ToInt32() == 1, 30000));
				// The file stand-in is read at once, before the program starts; so these frames hold the silence after the speech.
				string status;
				byte[] mp3;
				using (NetworkStream s = Open(18090, "/audio/1/low", out status)) mp3 = new BinaryReader(s).ReadBytes(8000);
				Assert.Equal(11025, Mp3(mp3)[0]);
				// Called only for its own asserts that lame decodes the stream, since these frames
				// hold silence.
				Peak(mp3);
				// The hub's "--vbr" option is expected in the command line as "--vbr-old".
				Assert.Contains("Command line: \"lame\" - - -r --silent --little-endian -s 44.1 --bitwidth 16 -q 3 --vbr-old", File.ReadAllText(dir + "/Log.txt"));
			}
			finally
			{
				// The server is stopped and waited for before its directory is deleted.
				if (!server.HasExited) server.Kill();
				server.WaitForExit(10000);
				hub.Stop();
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void SessionStreamsWebSocketStreamsErrorsAndStreamSwitch()
		{
			using (var node = new Node(Receiver()).Online())
			using (XmlClient alice = Login(node))
			{
				string status;
				// A session path with no user and no encoder gives 400; an unknown user gives 403.
				Open(node.Port, "/audio/s", out status).Close();
				Assert.Equal("HTTP/1.1 400 Bad Request", status);
				Open(node.Port, "/audio/s/nobody/low", out status).Close();
				Assert.Equal("HTTP/1.1 403 Forbidden", status);

				using (NetworkStream ws = Open(node.Port, "/gtwsaudio/s/alice1/med", out status, "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n"))
				{
					Assert.Equal("HTTP/1.1 101 Switching Protocols", status);
					var r = new BinaryReader(ws);
					var mp3 = new MemoryStream();
					while (mp3.Length < 2000)
					{
						// Every frame must be 0x82: FIN set and binary opcode. A length byte of
						// 126 means a 16-bit big-endian length follows; the server's frames carry
						// no mask, so the byte is the length.
						Assert.Equal(0x82, r.ReadByte());
						int length = r.ReadByte();
						if (length == 126) length = r.ReadByte() << 8 | r.ReadByte();
						mp3.Write(r.ReadBytes(length), 0, length);
					}
					Assert.Equal(22050, Mp3(mp3.ToArray())[0]);
				}

				using (NetworkStream s = Open(node.Port, "/audio/s/alice1/low", out status))
				{
					Assert.Equal("HTTP/1.0 200 OK", status);
					var r = new BinaryReader(s);
					Assert.Equal(11025, Mp3(r.ReadBytes(2000))[0]);
					alice.Send("<CHAT>/audiostream 2</CHAT>");
					alice.ReadUntil("GETCHT", "AudioStream: switched stream");
					// Reads up to 100 chunks of 64 KiB until a 44100 Hz frame appears, the rate
					// the high encoder gives in the test above.
					for (int i = 0; Mp3(r.ReadBytes(65536), 44100) == null; i++) Assert.True(i < 100, "still the low stream");
				}
			}
		}

		[Fact]
		public void RelayStreamsTheRequestedEncoderToThePeer()
		{
			using (var node = new Node(Receiver()).Online())
			{
				// The hub appends relay audio to Relay.File, "relay.mp3" by default, and the test
				// reads that file from node.Dir.
				node.Hub.Call(new PmlDictionary { { "CMD", "REQUEST_AUDIO" }, { "Host", "127.0.0.1" }, { "Port", node.Port + 1000 }, { "RID", 1 }, { "Stream", "med" } });
				string file = Path.Combine(node.Dir, "relay.mp3");
				// Waits at most 10 s for 20000 bytes.
				for (int i = 0; i < 100 && (!File.Exists(file) || new FileInfo(file).Length < 20000); i++) Thread.Sleep(100);
				byte[] mp3;
				// FileShare.ReadWrite is needed because the hub still has the file open for
				// writing.
				using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) mp3 = new BinaryReader(f).ReadBytes(20000);
				Assert.Equal(new[] { 22050, 32, 1 }, Mp3(mp3));
				Assert.True(Peak(mp3) > 0.2);
			}
		}

		[Fact]
		public void DrmOptionSwitchesToTheDrmDevice()
		{
			// The "null" device gives silence, so any sound after option 150 is set to 1 must come
			// from the DRM device "speech".
			using (var node = new Node(Receiver("Recorder.ALSA.Device", "null", "Audio.DRM.Device", "speech")).Online())
			using (XmlClient alice = Login(node))
			{
				Assert.True(Peak(Listen(node, "/audio/medium", 20000)) < 0.01);
				alice.Send("<OPTION><ID>150</ID><Value>1</Value></OPTION>");
				alice.ReadUntil("GETCHT", "sets DRM: On");
				Assert.True(Peak(Listen(node, "/audio/medium", 20000)) > 0.2);
			}
		}
	}
}
