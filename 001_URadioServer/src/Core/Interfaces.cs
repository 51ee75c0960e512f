/*
 * Declares the contracts that tie the server's parts together: antenna rotators, audio stream
 * targets, connected radio users, line-based string sockets, the hosting frontend and the server
 * manager. It also declares the frontend and server state enums and the delegate through which a
 * receiver instance is obtained for a configured id and type.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Collections.Generic;
using UCIS.Pml;
using UCIS.Cci;
using URadioServer.DraleTor;

namespace URadioServer
{
	internal interface IAntennaRotator
	{
		bool Rotate(int value);
		void Close();
	}

	public interface IHasAudioRecorder
	{
		AudioRecorder AudioRecorder { get; }
	}

	public interface IStreamTarget
	{
		void SendAudioBlock(byte[] Data, int Length);
		void SendEmptyPacket();
		void Close();
	}

	#region "EventHandler system"

	internal interface IRadioUser
	{
		string Name { get; }
		uint ID { get; }
		sbyte Level { get; }
		IPAddress IP { get; }
		string Session { get; }
		ReceiverManager Receiver { get; }

		void ChatMessage(IRadioUser sender, string text);
		void GlobalChatMessage(string text);
		void Kick();
		void ExtMessage(IRadioUser source, string command, string context, IDictionary<string, string> args);
		bool ExclusiveLock { get; }
		void Close(string reason);
		GTUser User { get; }
	}

	#endregion

	#region "Low-level networking"

	internal interface IStringSocket
	{
		string ReadMessage();
		IAsyncResult BeginReadMessage(AsyncCallback callback, object state);
		string EndReadMessage(IAsyncResult ar);
		void WriteMessage(string message);
		void Close();
		IPAddress IPAddress { get; }
	}

	#endregion

	public enum ServerFrontendType
	{
		Console = 1,
		GUI = 2,
		Service = 3,
		SDRSharp = 4,
	}

	/// <summary>
	/// The values are not contiguous (0 and 1, then 10 to 13) and are stored in a byte, so code
	/// converting a raw byte must not assume a dense range.
	/// </summary>
	public enum ServerState : byte
	{
		ServerOffline = 0,
		ServerOnline = 1,
		ServerStarting = 10,
		ServerStopped = 11,
		ServerError = 12,
		ReceiverOffline = 13,
	}

	public interface IServerFrontend
	{
		ServerFrontendType Type { get; }

		void StatusChanged();

		void Restart(bool emergency);

		void Exit();
	}

	public interface IServerManager
	{
		void Restart();
		void Start();
		void Stop();

		bool HubConnected { get; }

		ServerState Status { get; }
		int ReceiversCount { get; }
		int ReceiversOnline { get; }
		int Users { get; }

		event GetReceiverDelegate OnGetReceiver;
	}

	/// <summary>
	/// The receiver is passed by ref, so with several handlers on OnGetReceiver each one sees, and
	/// may replace, the value left by the one before it; the last assignment wins.
	/// </summary>
	public delegate void GetReceiverDelegate(IServerManager server, uint id, string type, ISettingsCollection configuration, ref Radio.IReceiver receiver);
}
