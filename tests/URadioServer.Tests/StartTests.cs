/*
 * Starts a node with an empty NodeID and no hub, waits for the server to write a generated id into
 * URadioServer.cfg, then brings up the hub. It checks that receiver 1 comes online and that the
 * node reconnects after a hub restart.
 */
using System;
using System.IO;
using System.Net.Sockets;
using UCIS.Pml;
using Xunit;

namespace URadioServer.Tests
{
	public class StartTests
	{
		[Fact]
		public void FirstStartMakesNodeIdLinksStartsReceiverAndReconnects()
		{
			using (var node = new Node(config: "NodeID=\n", startHub: false))
			{
				string cfg = Path.Combine(node.Dir, "URadioServer.cfg");
				Guid id = Guid.Empty;
				for (int i = 0; i < 100 && id == Guid.Empty; i++)
				{
					System.Threading.Thread.Sleep(100);
					foreach (string line in File.ReadAllLines(cfg))
						if (line.StartsWith("NodeID=") && line.Length > 7) id = new Guid(Uri.UnescapeDataString(line.Substring(7)));
				}
				Assert.NotEqual(Guid.Empty, id);
				Assert.True(File.Exists(Path.Combine(node.Dir, "URadioServer.pid")));
				// The receiver list is set before the hub starts, so receiver 1 is offered at
				// first login.
				node.Hub.Data["Node." + id + ".Receivers"] = "1";
				node.Hub.Start(9393);
				node.Online();
				Assert.Equal(id, node.Hub.NodeID);
				Assert.Contains("Receiver 1: * The radio is now online", File.ReadAllText(Path.Combine(node.Dir, "Log.txt")));
				using (var client = node.Connect())
					Assert.True(client.Connected);

				node.Hub.Stop();
				node.Hub.Start(9393);
				// A fresh AuthRequest after the restart shows that the node reconnected by itself.
				Assert.NotNull(node.Hub.WaitMessage(m => m.GetChild("CMD") != null && m.GetChild("CMD").ToString() == "AuthRequest", 10000));
			}
		}
	}
}
