/*
 * Connects an external radio protocol over TCP. Connect opens a client to the configured host and
 * port and returns its network stream, or null if it is not connected. Disconnect closes and drops
 * the client, ignoring close errors, and GetSettings declares the host, port and password with
 * their defaults.
 */
using System;
using System.Net.Sockets;

namespace Radio.External
{
	public class TCPIP : Radio.External.Protocol
	{
		public override URadioServer.UserSetting[] GetSettings()
		{
			return new URadioServer.UserSetting[]
			{
				URadioServer.UserSetting.NewText("Radio.External.TCPIP.Host", "localhost"),
				URadioServer.UserSetting.NewNumeric("Radio.External.TCPIP.Port", 0, 60000, 6040),
				URadioServer.UserSetting.NewText("Radio.External.Password", "default"),
			};
		}

		/// <summary>TCPClient object</summary>
		private TcpClient _TCPClient = null;

		/// <summary>Closes communications</summary>
		protected override void Disconnect()
		{
			try { _TCPClient.Close(); }
			catch { }

			_TCPClient = null;
		}

		/// <summary>Creates communications</summary>
		protected override System.IO.Stream Connect()
		{
			_TCPClient = new TcpClient();
			// The fallbacks here match the defaults declared in GetSettings.
			_TCPClient.Connect(Configuration.GetItem("Radio.External.TCPIP.Host", "localhost"), Int32.Parse(Configuration.GetItem("Radio.External.TCPIP.Port", "6040")));
			if (_TCPClient.Connected)
				return _TCPClient.GetStream();
			else
			{
				_TCPClient.Close();
				return null;
			}
		}
	}
}
