/*
 * Runs the SDR# host's main window with the URadioServer plug-in inside this test process and
 * drives it the way a user would. SdrHost creates the form on one UI thread shared by all hosts
 * and marshals every control access and click onto that thread. It also finds and answers message
 * boxes. The tests cover associating a node through the web API, linking to the hub, tuning and
 * options from a forwarded client, and audio served as MP3. The last test starts SDRSharp.exe as
 * its own mono process and checks that closing it shuts the server down.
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
using System.Windows.Forms;
using HubStandIn;
using SDRSharp;
using SDRSharp.Radio;
using UCIS.Pml;
using URadioServer.SDRSharp1444Plugin;
using Xunit;

namespace URadioServer.Tests
{
	/// <summary>
	/// The SDR# stand-in host's window with the plug-in, run in this process, in the working directory of a Node whose
	/// hub offers receiver 1 as Radio.Driver=Internal, Radio.Type=SDRSharp. All windows share one UI thread, as in
	/// the host (Mono's WinForms hands asynchronous completions to the first UI thread only).
	/// </summary>
	sealed class SdrHost : IDisposable
	{
		/// <summary>
		/// Besides being the receiver settings, this dictionary is the lock object that guards
		/// creation of the shared UI thread.
		/// </summary>
		public static readonly Dictionary<string, string> Receiver = new Dictionary<string, string> { { "Radio.Driver", "Internal" }, { "Radio.Type", "SDRSharp" } };
		/// <summary>
		/// The Node starts no server of its own; the plug-in in the form runs the server in this
		/// process.
		/// </summary>
		public readonly Node Node = new Node(Receiver, startServer: false);
		public MainForm Form;
		/// <summary>
		/// Static, so every SdrHost in every test uses the one UI thread that is created first.
		/// </summary>
		static Control _uiThread;

		public SdrHost(bool associated = true)
		{
			// Without URadioServer.cfg the plug-in starts unassociated, which is what makes
			// btnAssociateNode visible.
			if (!associated) File.Delete(Path.Combine(Node.Dir, "URadioServer.cfg"));
			// Tests may run in parallel, so the check and the creation sit under one lock and at
			// most one UI thread starts.
			lock (Receiver)
				if (_uiThread == null)
				{
					var ready = new ManualResetEvent(false);
					var ui = new Thread(delegate ()
					{
						_uiThread = new Control();
						// Creating the handle here binds the control to this thread, so later
						// Invoke calls on it run here; the constructor waits for ready, so it
						// never invokes before that handle exists.
						_uiThread.CreateControl();
						ready.Set();
						// Runs a message loop that belongs to no form and never ends; IsBackground
						// keeps it from holding the process open.
						Application.Run();
					}) { IsBackground = true };
					ui.SetApartmentState(ApartmentState.STA);
					ui.Start();
					ready.WaitOne();
				}
			_uiThread.Invoke(new MethodInvoker(delegate
			{
				// The plug-in is named by its assembly-qualified type name, and the form is
				// created on the UI thread so that thread owns its handle.
				Form = new MainForm("URadioServer.SDRSharp1444Plugin.Plugin, URadioServer.SDRSharp1444Plugin");
				Form.Show();
			}));
		}

		public SharpControl Control { get { return Form.Control; } }

		/// <summary>
		/// Runs f synchronously on the form's thread and returns its result.
		/// </summary>
		public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

		/// <summary>Clicks the button once it can be clicked: PerformClick ignores a disabled button, and a dialog that
		/// shows a message box may enable its buttons again only after the box is answered.</summary>
		public void Click(Control parent, string button)
		{
			var b = (Button)Find(parent, button);
			WaitUi(() => b.CanSelect);
			// BeginInvoke rather than Invoke: the click may open a modal dialog or message box,
			// and the test has to keep running so it can answer it.
			Form.BeginInvoke(new MethodInvoker(b.PerformClick));
		}

		/// <summary>
		/// Searches all descendants and takes the first match; a missing name throws.
		/// </summary>
		public static Control Find(Control parent, string name) { return parent.Controls.Find(name, true)[0]; }

		/// <summary>Waits until the condition holds on the UI thread.</summary>
		public void WaitUi(Func<bool> condition)
		{
			// Polls up to 200 times at 100 ms, about 20 s, then asserts so that a timeout fails
			// the test.
			for (int i = 0; i < 200 && !Ui(condition); i++) Thread.Sleep(100);
			Assert.True(Ui(condition));
		}

		/// <summary>Waits for a message box, answers it with the button and returns its text.</summary>
		public string AnswerMessageBox(string button)
		{
			Form box = null;
			// The message box is found by its runtime type name; box is assigned inside the lambda
			// so the answer step can use it.
			WaitUi(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null);
			return Ui(() =>
			{
				box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
				// The box's text is read from a non-public field by reflection.
				return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
			});
		}

		public void Dispose()
		{
			Form.BeginInvoke(new MethodInvoker(Form.Close));
			// Waits up to about 20 s for the close to dispose the form before the Node is torn
			// down.
			for (int i = 0; i < 200 && !Form.IsDisposed; i++) Thread.Sleep(100);
			Thread.Sleep(1000); // the plug-in's server thread ends its Run within that time
			Node.Dispose();
		}
	}

	public class SDRSharpPluginTests
	{
		static Gt4Client Forwarded(Hub hub, string session)
		{
			// The hub forwards a version 4 control session for the given session id, and the
			// client is wrapped around that forwarded connection.
			return Gt4Client.Forwarded(hub.Forward(new PmlDictionary { { "CMD", "CTRL_FWD" }, { "VERSION", 4 }, { "SESSION", session }, { "IP", "127.0.0.1" } }));
		}

		[Fact]
		public void WithoutConfigurationThePanelAssociatesANodeThroughTheWebApi()
		{
			using (var host = new SdrHost(associated: false))
			using (WebApi.Start(host.Node.Hub, 443))
			{
				// The account, the owner and the label are seeded so that logging in as alice
				// lists exactly this node, shown by its label.
				host.Node.Hub.Data["Account.alice"] = "secret";
				host.Node.Hub.Data["Node." + Node.NodeID + ".Owner"] = "alice";
				host.Node.Hub.Data["Node." + Node.NodeID + ".Label"] = "Alice's SDR#";
				Control panel = host.Form.Plugin.Gui;
				Assert.True(host.Ui(() => SdrHost.Find(panel, "btnAssociateNode").Visible));
				host.Click(panel, "btnAssociateNode");
				Form setup = null;
				host.WaitUi(() => (setup = Application.OpenForms.OfType<frmSetup>().FirstOrDefault()) != null);

				host.Ui(() => SdrHost.Find(setup, "txtLoginUsername").Text = "alice");
				host.Ui(() => SdrHost.Find(setup, "txtLoginPassword").Text = "wrong");
				host.Click(setup, "btnLogin");
				// A wrong password is tried first; its error box must be answered before the
				// dialog accepts the next click.
				Assert.Equal("Server error: Invalid username or password", host.AnswerMessageBox("OK"));

				host.Ui(() => SdrHost.Find(setup, "txtLoginPassword").Text = "secret");
				host.Click(setup, "btnLogin");
				host.WaitUi(() => SdrHost.Find(setup, "grpReceiver").Enabled);
				var nodes = (ListBox)SdrHost.Find(setup, "lstNodes");
				Assert.Equal("Alice's SDR#", host.Ui(() => nodes.Items.Cast<object>().Single().ToString()));
				host.Ui(() => nodes.SelectedIndex = 0);
				host.Click(setup, "btnFinish");
				// Answering No declines the restart; the file then holds only the NodeID line.
				Assert.StartsWith("Configuration complete. Do you want to restart", host.AnswerMessageBox("No"));
				Assert.Equal("NodeID=" + Node.NodeID, File.ReadAllText(Path.Combine(host.Node.Dir, "URadioServer.cfg")).Trim());
				host.WaitUi(() => !setup.Visible);
			}
		}

		[Fact]
		public void InsideTheHostTheServerLinksToTheHubAndThePanelFollowsIt()
		{
			using (var host = new SdrHost())
			{
				host.Node.Online();
				Assert.Equal(Node.NodeID, host.Node.Hub.NodeID);
				host.WaitUi(() => SdrHost.Find(host.Form.Plugin.Gui, "lblStatus").Text == "Connected to hub, online");
			}
		}

		[Fact]
		public void ClientTuningReachesTheHostWithFilterLimitsPerModeAndRdsReachesTheClient()
		{
			using (var host = new SdrHost())
			using (var client = Forwarded(host.Node.Online().Hub, "alice1"))
			{
				client.Read("init");
				// Mode 2 arrives at the host as WFM, and b is in kHz: 180 becomes a
				// FilterBandwidth of 180000.
				client.Send("{\"cmd\":\"tune\",\"f\":100000000,\"m\":2,\"b\":180}");
				client.Read("tune", m => m.GetChild("b").ToInt32() == 180);
				Assert.Equal(100000000, host.Control.Frequency);
				Assert.Equal(DetectorType.WFM, host.Control.DetectorType);
				Assert.Equal(180000, host.Control.FilterBandwidth);

				// 32 lies above the largest filter the availablemodes reply lists (3, 6, 15), and
				// the host ends up with 15000 in USB.
				client.Send("{\"cmd\":\"tune\",\"m\":5,\"b\":32}");
				var modes = client.Read("availablemodes");
				Assert.Equal(new[] { 3, 6, 15 }, ((PmlCollection)modes.GetChild("filters")).Select(e => e.ToInt32()).ToArray());
				client.Read("tune", m => m.GetChild("m").ToInt32() == 5);
				Assert.Equal(DetectorType.USB, host.Control.DetectorType);
				Assert.Equal(15000, host.Control.FilterBandwidth);

				host.Control.RdsProgramService = "STANDIN";
				host.Control.RdsRadioText = "News at ten";
				// The client gets the program service and the radio text joined as "PS / RT".
				client.Read("radiotext", m => m.GetChild("value").ToString() == "STANDIN / News at ten");
			}
		}

		[Fact]
		public void OptionsFromAClientReachTheHost()
		{
			using (var host = new SdrHost())
			using (var client = Forwarded(host.Node.Online().Hub, "alice1"))
			{
				client.Read("init");
				foreach (var option in new[] { new[] { 2, 255 }, new[] { 5, 138 }, new[] { 101, 5 }, new[] { 105, 1 }, new[] { 104, 1 } })
				{
					client.Send("{\"cmd\":\"option\",\"id\":" + option[0] + ",\"value\":" + option[1] + "}");
					// Each option's echo is awaited before the next is sent; the host's settings
					// are checked only after all five.
					client.Read("option", m => m.GetChild("id").ToInt32() == option[0]);
				}
				Assert.True(host.Control.SquelchEnabled);
				Assert.Equal(100, host.Control.SquelchThreshold);
				Assert.Equal(10, host.Control.CWShift);
				Assert.True(host.Control.UseAgc);
				Assert.True(host.Control.FilterAudio);
				Assert.True(host.Control.FmStereo);
			}
		}

		[Fact]
		public void HostAudioReachesAListenerAsMp3()
		{
			using (var host = new SdrHost())
			using (var tcp = host.Node.Online().Connect())
			{
				tcp.ReceiveTimeout = 10000;
				// Requests receiver 1's low-quality audio stream over plain HTTP/1.0.
				byte[] request = Encoding.ASCII.GetBytes("GET /audio/1/low HTTP/1.0\r\n\r\n");
				tcp.GetStream().Write(request, 0, request.Length);
				var reply = new MemoryStream();
				byte[] buf = new byte[4096];
				int n;
				while (reply.Length < 16384 && (n = tcp.GetStream().Read(buf, 0, buf.Length)) > 0) reply.Write(buf, 0, n);
				string text = Encoding.ASCII.GetString(reply.ToArray());
				Assert.StartsWith("HTTP/1.0 200", text);
				Assert.Contains("audio/mpeg", text);
				// The body begins after the blank line that ends the headers.
				byte[] mp3 = reply.ToArray().Skip(text.IndexOf("\r\n\r\n") + 4).ToArray();
				string file = Path.Combine(host.Node.Dir, "listener.mp3");
				File.WriteAllBytes(file, mp3);
				Process.Start(new ProcessStartInfo("lame", "--quiet --decode " + file + " " + file + ".wav") { UseShellExecute = false }).WaitForExit();
				byte[] wav = File.ReadAllBytes(file + ".wav");
				Assert.True(wav.Length > 20000);
				// Index 22 skips the 44-byte WAV header as 16-bit samples; at least one sample
				// above 5000 shows the decoded audio is not silence.
				Assert.Contains(Enumerable.Range(22, wav.Length / 2 - 22), i => Math.Abs((int)BitConverter.ToInt16(wav, i * 2)) > 5000);
			}
		}

		[Fact]
		public void ClosingTheHostShutsTheServerDownAndTheProcessExits()
		{
			using (var node = new Node(SdrHost.Receiver, startServer: false))
			using (var host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SDRSharp.exe") + "\"")
			{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = node.Dir }))
			{
				try
				{
					// The child's output is read asynchronously so it keeps being drained while
					// the test waits.
					host.BeginOutputReadLine();
					node.Online();
					host.StandardInput.WriteLine("close");
					Assert.True(host.WaitForExit(20000));
					Assert.Contains("Server shutting down...", File.ReadAllText(Path.Combine(node.Dir, "Log.txt")));
					// The pid file has to be gone after a clean shutdown.
					Assert.False(File.Exists(Path.Combine(node.Dir, "URadioServer.pid")));
				}
				finally
				{
					// A host that failed to exit is killed so it does not outlive the test.
					if (!host.HasExited) host.Kill();
				}
			}
		}
	}
}
