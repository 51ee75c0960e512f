/*
 * SDR# plugin entry point that hosts a URadioServer node. Initialize builds the control panel and
 * starts the server only if URadioServer.cfg exists in the working directory; otherwise it shows
 * the setup button. StartPlugin creates a ServerManager, hooks an AudioHandler onto the filtered
 * audio output and runs the server on a new thread with this object as its frontend. When the
 * server asks for a receiver of type SDRSharp, it gets a Receiver wrapping the SDR# control and
 * the shared AudioHandler. Server status callbacks refresh the panel.
 */
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.Radio;
using URadioServer.Radio;
using System.IO;
using System.Threading;

namespace URadioServer.SDRSharp1444Plugin
{
    public class Plugin : ISharpPlugin, IServerFrontend
    {
        private ISharpControl control;
        private ControlPanel controlPanel;
        private ServerManager server;
        private AudioHandler audiohandler;

        public string DisplayName
        {
            get
            {
                return "DraleTor URadioServer";
            }
        }

        public UserControl Gui
        {
            get
            {
                return controlPanel;
            }
        }

        public bool HasGui
        {
            get
            {
                return true;
            }
        }

        public bool IsClosing
        {
            get;
            private set;
        }

        /// <summary>
        /// Combines hub connectivity with the server state, e.g. "Connected to hub, online"; any
        /// state not listed yields "unknown".
        /// </summary>
        public string StatusString
        {
            get
            {
                if (server == null)
                    return "Not running";
                string str;
                if (((IServerManager)server).HubConnected)
                    str = "Connected to hub, ";
                else
                    str = "Not connected to hub, ";
                switch (((IServerManager)server).Status)
                {
                    case ServerState.ServerOffline:
                        str += "offline";
                        break;
                    case ServerState.ServerOnline:
                        str += "online";
                        break;
                    case ServerState.ServerStarting:
                        str += "starting...";
                        break;
                    case ServerState.ServerStopped:
                        str += "stopped";
                        break;
                    case ServerState.ServerError:
                        str += "error";
                        break;
                    case ServerState.ReceiverOffline:
                        str += "receiver offline";
                        break;
                    default:
                        str += "unknown";
                        break;
                }
                return str;
            }
        }

        ServerFrontendType IServerFrontend.Type
        {
            get
            {
                return ServerFrontendType.SDRSharp;
            }
        }
        
        public Plugin()
        {
        }
        
        public void Close()
        {
            // Set before shutdown so that StartPlugin refuses to start and Receiver.Close leaves
            // the radio running.
            IsClosing = true;
            if (server != null)
                server.CompleteShutdown();
        }

        public void Initialize(ISharpControl control)
        {
            this.control = control;
            controlPanel = new ControlPanel(this);

            DependencyLoader.Initialize();

            if (!File.Exists("URadioServer.cfg"))
                controlPanel.ShowAssociateButton();
            else
                StartPlugin();
            controlPanel.OnStatusChanged();
        }

        private void OnGetReceiver(IServerManager server, uint id, string type, ISettingsCollection configuration, ref IReceiver receiver)
        {
            // Other receiver types leave the ref argument unchanged.
            if (type == "SDRSharp")
                receiver = new Receiver(this, control, audiohandler);
        }

        internal void StartPlugin()
        {
            // Guards against a second start and against starting after Close.
            if (server != null || IsClosing)
                return;
            server = new ServerManager();
            server.OnGetReceiver += OnGetReceiver;
            audiohandler = new AudioHandler();
            // audiohandler is assigned and hooked before the server thread starts, so Receivers
            // created from OnGetReceiver receive it.
            control.RegisterStreamHook(audiohandler, ProcessorType.FilteredAudioOutput);
            new Thread(ThreadProc).Start();
        }

        private void ThreadProc(object state)
        {
            server.Run(this);
        }

        void IServerFrontend.Exit()
        {
            Application.Exit();
        }

        /// <summary>
        /// The emergency flag is ignored; both cases restart the whole application.
        /// </summary>
        void IServerFrontend.Restart(bool emergency)
        {
            Application.Restart();
        }

        void IServerFrontend.StatusChanged()
        {
            // Skipped if the panel has not been created yet.
            if (controlPanel != null)
                controlPanel.OnStatusChanged();
        }
    }
}
