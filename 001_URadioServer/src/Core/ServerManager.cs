/*
 * Runs the server process. Run checks and writes a PID file, loads configuration, then hands the
 * calling thread to the hub worker. Receivers are started by ID from hub commands, CCI or Startup;
 * the first one lazily starts the network listener through StartBase, and stopping the last one
 * shuts it down again. The TCP listener has the XML server, HTTP server and GTWS4 handler
 * registered under the characters '<', 'G' and '4'. Every status change goes through SetNodeStatus
 * to the frontend and the hub, and shutdown, restart and reconfigure can also be driven by CCI and
 * string commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using UCIS;
using UCIS.Pml;
using UCIS.Cci;
using UCIS.Util;
using UCIS.Net;
using System.Xml;
using System.Collections;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using HTTP = UCIS.Net.HTTP;

namespace URadioServer
{
    public class ServerManager : IServerManager
    {
        /// <summary>
        /// Runs DependencyLoader before any member of the class is used.
        /// </summary>
        static ServerManager()
        {
            DependencyLoader.Initialize();
        }

        /// <summary>
        /// Reported to clients in the welcome message and in the STATUS and DEBUGSTATUS replies.
        /// </summary>
        public const int Version = 3225;

        /* properties */
        internal RSLogger Logger { get; private set; }
        internal GTHub Hub { get; private set; }
        /// <summary>
        /// Reads through Hub, so it is only usable after init has created the hub.
        /// </summary>
        internal URadioServer.DraleTor.GTManager DraleTor { get { return Hub.DraleTor; } }
        internal SettingsCollection Configuration { get; private set; }
        /// <summary>
        /// Created in init; Receivers[0] serves as the default receiver for controllers and for hub
        /// commands that carry no ID.
        /// </summary>
        internal List<ReceiverManager> Receivers { get; private set; }

        public Guid NodeID { get; private set; }
        
        /* Network servers */
        private TCPServer _tcpServer;
        private HTTP.HTTPServer _httpServer;
        /// <summary>
        /// Handshake flag: RestartSafe sets it on a pool thread and Restart polls it.
        /// </summary>
        private bool _restartState = false;

        internal bool HubConnected { get { return (Hub != null && Hub.Connected); } }
        internal HTTP.HTTPServer HTTPServer { get { return _httpServer; } }

        /// <summary>
        /// When non-null, controllers may point clients at this base URL followed by
        /// "s/&lt;session&gt;/&lt;quality&gt;".
        /// </summary>
        internal string AudioRelayUrl;
        internal RelayModes RelayMode;

        internal enum RelayModes : byte { None, Files }

        /// <summary>
        /// Order matters: the logger comes first so later steps can log, the hub must exist before
        /// SetNodeStatus reports to it, and initPidFile may exit the process before configuration
        /// is read. The exception handlers are skipped while a debugger is attached, leaving
        /// unhandled exceptions to the debugger.
        /// </summary>
        void init()
        {
            if (!Debugger.IsAttached)
            {
            UThreadPool.DefaultPool.OnException += new UThreadPool.OnExceptionEventHandler(ThreadPool_OnException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ControllerDomain_UnhandledException);
            }

            Logger = new RSLogger("Log.txt", this, true);
            URadioServer.Logger._logger = Logger;
            Log("URadioServer initializing...");
                        
            Hub = new GTHub(this);
            initPidFile();
            initConfig();

            Receivers = new List<ReceiverManager>();

            SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus.Stopped);
        }

        /// <summary>
        /// Keeps the node's identity across restarts: a missing or unparsable NodeID (the empty
        /// catch leaves Guid.Empty) makes it generate a new ID and save it at once.
        /// </summary>
        void initConfig()
        {
            Console.WriteLine("Configuration: Loading configuration file...");
            Configuration = new SettingsCollection("URadioServer.cfg");

            NodeID = Guid.Empty;
            if (Configuration.Contains("NodeID"))
            {
                try { NodeID = new Guid(Configuration["NodeID"]); }
                catch { }
            }

            /* Check */
            if (NodeID.CompareTo(Guid.Empty) == 0)
            {
                Console.WriteLine("Configuration: Could not determine NodeID, generating new ID...");
                NodeID = Guid.NewGuid();
                Configuration["NodeID"] = NodeID.ToString("D");
                Configuration.Save();
            }

            Console.WriteLine("Configuration: Using NodeID: " + NodeID.ToString());            
        }

        /// <summary>
        /// Returns true only when the PID file names another live process that looks like this
        /// server: same executable directory, started within a minute of the file's last write, or,
        /// on Unix with /bin/readlink, the same working directory. Any exception, such as
        /// GetProcessById throwing for a PID that is not running, yields false after logging.
        /// </summary>
        bool checkPidFile()
        {
            try
            {
                if (!File.Exists("URadioServer.pid"))
                    return false;

                int thepid = int.Parse(File.ReadAllLines("URadioServer.pid")[0]);

                Process proc = Process.GetProcessById(thepid);
                Process mproc = Process.GetCurrentProcess();
                
                if (proc == null) return false;
                if (proc.Id != thepid) return false;
                // A file naming the current process does not indicate another instance.
                if (proc.Id == mproc.Id) return false;

                if (Path.GetDirectoryName(proc.MainModule.FileName).Equals(Path.GetDirectoryName(mproc.MainModule.FileName)))
                    return true;

                // give a minute
                if (Math.Abs(File.GetLastWriteTimeUtc("URadioServer.pid").Subtract(proc.StartTime).TotalMinutes) < 1.0) return true;


                if (File.Exists("/bin/readlink"))
                    if (Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix)
                        {
                            // readlink on /proc/<pid>/cwd prints that process's working directory,
                            // which is compared with ours.
                            ProcessStartInfo readlinkProc = new ProcessStartInfo("/bin/readlink", "/proc/" + thepid.ToString() + "/cwd");
                            readlinkProc.RedirectStandardOutput = true;
                            readlinkProc.UseShellExecute = false;
                            Process readlinkInfo = Process.Start(readlinkProc);
                            string dinfo = readlinkInfo.StandardOutput.ReadLine();
                            readlinkInfo.Close();
                            if (dinfo.Equals(Environment.CurrentDirectory))
                                return true;
                        }

            }
            catch (Exception e)
            {
                Log("PidFile: Could not check PID file: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Exits with code 1 if another instance is running; otherwise overwrites the file with
        /// this process's ID, and a failed write is only logged.
        /// </summary>
        void initPidFile()
        {
            if (File.Exists("URadioServer.pid"))
            {
                Log("PidFile: File exists, checking process...");
                if (checkPidFile())
                {
                    Log("Process is already running. Exiting.");
                    Environment.Exit(1);
                    return;

                }
            }
            try
            {
                TextWriter pidfile = File.CreateText("URadioServer.pid");
                pidfile.WriteLine(Process.GetCurrentProcess().Id.ToString());
                pidfile.Flush();
                pidfile.Close();
                pidfile.Dispose();
            }
            catch (Exception e)
            {
                Log("PidFile: Could not write file: " + e.Message);
            }
        }

        /// <summary>
        /// Blocks for the server's lifetime, because Hub.Worker runs on the calling thread. If an
        /// older instance still looks alive it waits 5 seconds once; initPidFile then checks again
        /// and exits if it is still running. The finally block removes the PID file if it is ours.
        /// </summary>
        public void Run(IServerFrontend frontend)
        {
            try
            {
                Frontend = frontend;
                if (checkPidFile())
                {
                    Log("Starting URadioServer, Waiting for old instances to terminate... Please wait...");
                    Thread.Sleep(5000);
                }

                init();
                Hub.Worker();
            }
            catch (ThreadAbortException)
            {
                Console.WriteLine("Main thread has been aborted");
            }
            catch (Exception e)
            {
                Console.WriteLine("--------------------------------");
                Console.WriteLine("Exception in main application:");
                Console.WriteLine(e.ToString());
                Console.WriteLine("--------------------------------");
                Logger.Log(e.ToString());
            }
            finally
            {
                KillPidFile();
            }
        }

        /// <summary>
        /// Deletes the file only when it holds this process's ID, so a newer instance's file
        /// survives; all errors are ignored.
        /// </summary>
        void KillPidFile()
        {
            try
            {
                int thepid = int.Parse(File.ReadAllLines("URadioServer.pid")[0]);
                if (thepid == Process.GetCurrentProcess().Id)
                    File.Delete("URadioServer.pid");
            }
            catch { }
        }

        internal ReceiverManager GetReceiver(uint id)
        {
            return Receivers.Find(r => r.ID == id);
        }

        /// <summary>
        /// Null values delete their key and other values are stored via ToString; keys absent from
        /// cnf keep their current values.
        /// </summary>
        internal static void loadConfigurationFromPml(ISettingsCollection Config, PmlDictionary cnf)
        {
            foreach (KeyValuePair<string, PmlElement> entry in cnf)
            {
                if (entry.Value.Type == PmlElement.ElementType.Null)
                {
                    if (Config.Contains(entry.Key))
                        Config.Remove(entry.Key);
                }
                else
                {
                    Config[entry.Key] = entry.Value.ToString();
                }
            }
        }

        /// <summary>
        /// Returns null for STOP and for unknown commands.
        /// </summary>
        internal PmlElement StringCommandReceived(string Command)
        {
            switch (Command)
            {
                case "STOP":
                    Shutdown();
                    return null;

                case "STATUS":
                    {
                        PmlDictionary dict = new PmlDictionary();
                        dict.Add("Time", DateTime.Now.ToString("R"));
                        dict.Add("ServerStatus", ServerRunning ? 1 : 0);
                        dict.Add("CommandLine", Environment.CommandLine);
                        dict.Add("OSVersionName", Environment.OSVersion.VersionString);
                        dict.Add("Version", Version);

                        if (_tcpServer != null)
                            dict.Add("Connections", _tcpServer.Clients.Count);

                        return dict; 
                    }

                case "CONNECTIONS":
                    {
                        // CONNECTIONS yields a PmlNull when the network server is not running.
                        if (_tcpServer == null) return new PmlNull();
                        PmlCollection clist = new PmlCollection();
                        foreach (TCPStream client in _tcpServer.Clients)
                        {
                            var item = (PmlDictionary)clist.Add(new PmlDictionary());
                            if (client.Tag != null)
                                item.Add("Module", client.Tag.GetType().FullName);
                            // Age is truncated to whole seconds.
                            item.Add("Age", (ulong)client.Age.TotalSeconds);
                            item.Add("BytesRead", client.BytesRead);
                            item.Add("BytesWritten", client.BytesWritten);
                            if (client.Socket.Connected)
                                item.Add("RemoteEndPoint", client.Socket.RemoteEndPoint.ToString());
                            else
                                item.Add("RemoteEndPoint", new PmlNull());
                        }
                        return clist;
                    }

                case "DEBUGSTATUS":
                    {
                        PmlDictionary dict = new PmlDictionary();
                        
                        PmlDictionary I = (PmlDictionary)dict.Add("Environment", new PmlDictionary());

                        I.Add("Time", DateTime.Now.ToString("R"));
                        I.Add("CommandLine", Environment.CommandLine);
                        I.Add("CurrentDirectory", Environment.CurrentDirectory);
                        I.Add("MachineName", Environment.MachineName);
                        I.Add("Platform", (int) Environment.OSVersion.Platform);
                        I.Add("OSVersion", Environment.OSVersion.Version.ToString());
                        I.Add("OSVersionName", Environment.OSVersion.VersionString);
                        I.Add("ProcessorCount", Environment.ProcessorCount);
                        I.Add("CLRVersion", Environment.Version.ToString());
                        I.Add("GCMemory", GC.GetTotalMemory(false));
                        I.Add("IntSize", IntPtr.Size);
                        I.Add("IsLittleEndian", BitConverter.IsLittleEndian ? 1 : 0);
                        
                        
                        PmlDictionary P = (PmlDictionary)dict.Add("UCISThreadPool", new PmlDictionary());

                        P.Add("Threads", UThreadPool.DefaultPool.ThreadsAlive);
                        P.Add("Busy", UThreadPool.DefaultPool.ThreadsBusy);
                        P.Add("Idle", UThreadPool.DefaultPool.ThreadsIdle);
                        

                        PmlDictionary Q = (PmlDictionary)dict.Add("SysThreadPool", new PmlDictionary());

                        int wta, wtm, wtM, cta, ctm, ctM;
                        ThreadPool.GetMinThreads(out wtm, out ctm);
                        ThreadPool.GetMaxThreads(out wtM, out ctM);
                        ThreadPool.GetAvailableThreads(out wta, out cta);

                        Q.Add("WorkerThreadsAvailable", wta);
                        Q.Add("WorkerThreadsMinimum", wtm);
                        Q.Add("WorkerThreadsMaximum", wtM);
                        Q.Add("CompletionPortsAvailable", cta);
                        Q.Add("CompletionPortsMinimum", ctm);
                        Q.Add("CompletionPortsMaximum", ctM);
                        

                        using (Process p = Process.GetCurrentProcess())
                        {
                            PmlDictionary R = (PmlDictionary)dict.Add("Process", new PmlDictionary());

                            R.Add("Id", p.Id);
                            R.Add("ProcessName", p.ProcessName);
                            R.Add("StartTime", p.StartTime.ToString());
                            R.Add("ThreadCount", p.Threads.Count);
                            R.Add("TotalProcessorTime", p.TotalProcessorTime.ToString());
                            R.Add("UserProcessorTIme", p.UserProcessorTime.ToString());
                            R.Add("VirtualMemorySize", p.VirtualMemorySize64);
                            R.Add("MainModuleFileName", p.MainModule.FileName);
                            PmlCollection S = (PmlCollection)R.Add("Modules", new PmlCollection());
                            
                            foreach (ProcessModule module in p.Modules)
                            {
                                S.Add(module.FileName);
                            }
                        }

                        dict.Add("ServerStatus", ServerRunning ? 1 : 0);
                        dict.Add("Version", Version);
                        
                        if (_tcpServer != null)
                            dict.Add("Connections", _tcpServer.Clients.Count);

                        return dict; 
                    }
            }

            return null;
        }

        /// <summary>
        /// RECV forwards MSG to the receiver with the given ID, while KICK, TUNE and the band guide
        /// commands pass the whole request to the first receiver; GLOBALCHAT and
        /// GTCLIENTEXTBROADCAST fan out to every controller of every receiver. Only receiver
        /// replies are returned, everything else gives null.
        /// </summary>
        internal PmlElement DictionaryCommandReceived(PmlDictionary Request)
        {
            switch (Request.GetChild("CMD").ToString())
            {
                case "RECV":
                    {
                        uint unid = Request.GetChild("ID").ToUInt32();
                        ReceiverManager receiver = GetReceiver(unid);
                        // An unknown receiver ID yields null rather than an error.
                        if (receiver == null)
                            return null;
                        return receiver.PmlCall(Request.GetChild("MSG"));
                    }

                case "RECV_START":
                    StartReceiver(Request.GetChild("ID").ToUInt32());
                    break;

                case "KICK":
                case "TUNE":
                case "BANDGUIDE":
                case "SAVEBANDGUIDE":
                    {
                        if (Receivers.Count == 0)
                            return null;
                        return Receivers[0].PmlCall(Request);
                    }

                case "GLOBALCHAT":
                    {
                        string msg = Request.GetChild("MSG").ToString();
                        foreach (var receiver in Receivers)
                        foreach (IRadioUser user in receiver.ControllersArray)
                            {
                                user.GlobalChatMessage(msg);
                            }
                        break;
                    }

                case "GTCLIENTEXTBROADCAST":
                    {
                        Dictionary<string, string> myargs = new Dictionary<string, string>();
                        foreach (var pair in (IDictionary<string, PmlElement>)Request.GetChild("EXTARGS"))
                            myargs.Add(pair.Key, pair.Value.ToString());
                        string extcmd = Request.GetChild("EXTCMD").ToString();
                        string extctx = Request.GetChild("EXTCTX").ToString();
                        foreach (var receiver in Receivers)
                            foreach (var user in receiver.ControllersArray)
                                user.ExtMessage(receiver, extcmd, extctx, myargs);
                        break;
                    }
            }
            return null;
        }

        /// <summary>
        /// Also reachable from the /admin chat command in GTController4. Branches that never call
        /// cmd.Return leave Result null, which that chat path reports as "No result", and
        /// restartfast and die end the process without returning.
        /// </summary>
        public void ProcessCci(UCIS.Cci.CciCommand cmd)
        {
            switch (cmd.Command)
            {
                case "diag":
                    URadioServer.Diagnostics.ProcessCci(cmd.Jump(1));
                    break;

                case "ping":
                    cmd.Return();
                    break;

                case "conf":

                    switch (cmd.Jump(1).Command)
                    {
                        case "set":
                            // conf set only changes the in-memory configuration; it is written by
                            // conf save or by Shutdown when Configuration.Changed is set.
                            Configuration[cmd.GetArgument(0)] = cmd.GetArgument(1);
                            cmd.Return();
                            break;

                        case "get":
                            cmd.Return(Configuration[cmd.GetArgument(0)]);
                            break;

                        case "list":
                            cmd.Return(Configuration.ToString());
                            break;

                        case "save":
                            Configuration.Save();
                            cmd.Return();
                            break;

                        case "load":
                            Configuration.Reread();
                            cmd.Return();

                            break;

                        case "help":
                            cmd.Return(new string[] { @"set [key] [val]", 
                                @"get [key]",
                                @"list",
                                @"save",
                                @"load" });
                            break;
                    }
                    break;

                case "start":
                    StartReceiver(uint.Parse(cmd.GetArgument(0)));
                    cmd.Return();
                    break;

                case "stop":
                    Shutdown();
                    cmd.Return();
                    break;

                case "restart":
                    Restart();
                    cmd.Return();
                    break;

                case "restartfast":
                    Frontend.Restart(true);
                    Environment.Exit(0);
                    break;

                case "die":
                    // Without the exact confirmation argument, die does nothing and returns no
                    // result.
                    if (cmd.GetArgument(0) != "YesIAmVerySure")
                        break;
                    Environment.Exit(0);
                    break;

                case "reconfigure":
                    Reconfigure();
                    cmd.Return();
                    break;

                case "serialport":
                    SerialDebugger.ProcessCci(this, cmd.Jump(1));
                    break;

                case "help":
                    cmd.Return(new string[] { "diag {help}", 
                        "ping",
                        "conf {help}", 
                        "start", 
                        "stop",
                        "restart",
                        "restartfast",
                        "die",
                        "reconfigure",
                        "serialport {help}"
                        });
                    break;
            }
        }

        /// <summary>
        /// state is an object array holding the first message and the channel. VERSION 4 or higher
        /// gets a GTController4, whose ServeClient only starts asynchronous reading, so the channel
        /// is left open; the XML path serves synchronously and closes the channel afterwards, and
        /// any exception also closes it.
        /// </summary>
        internal void ServeForwardedClient(object state)
        {
            object[] s = (object[])state;
            IPmlChannel ch = (IPmlChannel)s[1];
            PmlElement msg = (PmlElement)s[0];

            try
            {
                if (msg.GetChild("VERSION") != null && msg.GetChild("VERSION").ToInt32() >= 4)
                {
                    GTController4 gt4cnt = new GTController4(this, new GTCForwardedSocket(ch, msg));
                    gt4cnt.ServeClient(msg.GetChild("SESSION").ToString());
                    return;
                }
                else
                {
                    ForwardedXmlSocket fs = new ForwardedXmlSocket(ch, msg);
                    XmlDocument doc = fs.ParseDocument(msg.GetChild("MSG").ToString());
                    GTController cnt = new GTController(this, fs);
                    cnt.ServeClient(doc);
                    ch.Close();
                    return;
                }
            }
            catch (Exception e)
            {
                Log(e);
                ch.Close();
            }
        }

        /// <summary>
        /// Each setting becomes Name → {Default, Type} plus type-specific entries; SelectKey pairs
        /// Keys[i] with Values[i], so Values must be at least as long as Keys.
        /// </summary>
        internal static PmlDictionary UserSettingsToPML(IEnumerable<UserSetting> Settings)
        {
            PmlDictionary dict = new PmlDictionary();
            foreach (var s in Settings)
            {
                PmlDictionary sdict = (PmlDictionary)dict.Add(s.Name, new PmlDictionary());
                sdict.Add("Default", s.Value);
                switch (s.Type)
                {
                    case UserSetting.EType.Boolean:
                        sdict.Add("Type", new PmlString("Boolean"));
                        break;
                    case UserSetting.EType.Numeric:
                        sdict.Add("Type", new PmlString("Numeric"));
                        sdict.Add("Min", new PmlInteger((long)s.Min));
                        sdict.Add("Max", new PmlInteger((long)s.Max));
                        break;
                    case UserSetting.EType.SelectKey:
                        sdict.Add("Type", new PmlString("SelectKey"));
                        PmlDictionary optd = (PmlDictionary)sdict.Add("Options", new PmlDictionary());
                        for (int i = 0; i < s.Keys.Length; i++)
                            optd.Add(s.Keys[i], new PmlString(s.Values[i]));
                        break;
                    case UserSetting.EType.SelectNum:
                        sdict.Add("Type", new PmlString("SelectNum"));
                        PmlCollection optc = (PmlCollection)sdict.Add("Options", new PmlCollection());
                        foreach (var v in s.Values)
                            optc.Add(new PmlString(v));
                        break;
                    case UserSetting.EType.SelectText:
                        sdict.Add("Type", new PmlString("SelectText"));
                        PmlCollection optz = (PmlCollection)sdict.Add("Options", new PmlCollection());
                        foreach (var v in s.Values)
                            optz.Add(new PmlString(v));
                        break;
                    case UserSetting.EType.Text:
                        sdict.Add("Type", new PmlString("Text"));
                        break;
                }
            }
            return dict;
        }

        /// <summary>
        /// state is a PmlCollection of receiver IDs; null is ignored.
        /// </summary>
        internal void Startup(object state)
        {
            if (state == null) return;
            var collection = (PmlCollection)state;
            foreach (var elem in collection)
                StartReceiver(elem.ToUInt32());
        }

        /// <summary>
        /// An explicit Recorder.Driver wins: the two built-in names map to OSS and ALSA and any
        /// other value is loaded as a plugin. Otherwise it autodetects in order OSS (/dev/dsp*),
        /// ALSA (/dev/snd), SlimDX, DirectX and NAudio, and throws if none matches.
        /// </summary>
        internal AudioRecorder CreateAudioRecorderInstance()
        {

            if (Configuration.Contains("Recorder.Driver"))
            {
                switch (Configuration.GetItem("Recorder.Driver"))
                {
                    case "Recorder.OSS.dll":
                        return new Recorder.OSS.Recorder();

                    case "Recorder.ALSA.dll":
                        return new Recorder.ALSA.Recorder();

                    default:
                        return (AudioRecorder)PluginLoader.LoadPlugin(Configuration.GetItem("Recorder.Driver"), "Recorder");
                }
            }

            //  autodetect
            if ((Environment.OSVersion.Platform == PlatformID.Unix) && (Directory.GetFiles("/dev", "dsp*").Length > 0))
            {
                return new Recorder.OSS.Recorder();
            }

            if ((Environment.OSVersion.Platform == PlatformID.Unix) && (Directory.Exists("/dev/snd")))
            {
                return new Recorder.ALSA.Recorder();
            }

            if (File.Exists("Recorder.SlimDX.dll") && (Assembly.LoadWithPartialName("SlimDX") != null))
            {
                return (AudioRecorder)PluginLoader.LoadPlugin("Recorder.SlimDX.dll", "Recorder");
            }

            if (File.Exists("Recorder.DirectX.dll") && (Assembly.LoadWithPartialName("Microsoft.DirectX.DirectSound") != null))
            {
                return (AudioRecorder)PluginLoader.LoadPlugin("Recorder.DirectX.dll", "Recorder");
            }

            if (File.Exists("Recorder.NAudio.dll"))
            {
                return (AudioRecorder)PluginLoader.LoadPlugin("Recorder.NAudio.dll", "Recorder");
            }

           throw new InvalidOperationException("No suitable audio recorder could be found");
        }

        internal URadioServer.Radio.IReceiver GetInternalTuner(URadioServer.ReceiverManager rman)
        {
           // The handler is copied to a local first so an unsubscribe between the check and the
           // call cannot null it; with several subscribers they share the ref variable, so the
           // last to assign wins, and with none the result is null.
           GetReceiverDelegate fn = OnGetReceiver;
           URadioServer.Radio.IReceiver receiver = null;
           
           if (fn != null)
               fn(this, rman.ID, rman.Configuration["Radio.Type"], rman.Configuration, ref receiver);

           return receiver;
        }

        /* Main network server methods */

        void StartNetServer()
        {
            // Xml
			/**
			 * Xml-based clients.
			 */
            UCIS.Xml.XmlServer xmlserver = new UCIS.Xml.XmlServer();
            // Answers policy-file requests with the configured server port.
            xmlserver.Modules.Add("policy-file-request", new UCIS.Xml.XmlPolicyFile(new[] { "draletor.example", "*.draletor.example", "*" }, new[] { int.Parse(Configuration["Server.Port"]) }));
            GTServer gtserver = new GTServer(this);
            xmlserver.Modules.Add("MSG", gtserver);
            xmlserver.Modules.Add("GT2", gtserver);
            xmlserver.Modules.Add("GTC", gtserver);

            // HTTP

            _httpServer = new HTTP.HTTPServer();

			_httpServer.ContentProvider = new HTTP.HTTPPathSelector();
			
			/**
			 * The GTWS4 backend.
			 */
            GTServer4 _httpServer4 = new GTServer4(this);
			((HTTP.HTTPPathSelector)_httpServer.ContentProvider).AddPrefix("/gtws4/", _httpServer4);
			
			/**
			 * Audio streams.
			 */
			((HTTP.HTTPPathSelector)_httpServer.ContentProvider).AddPrefix("/audio/", new HTTP.HTTPContentProviderFunction(delegate (HTTP.HTTPContext ctx)
			{
				HTTPAudioStream.HandleHTTPAudioStreamRequest(this, ctx);
			}));

			/**
			 * Deprecated audio stream URLs, served the same way as /audio/.
			 */
			((HTTP.HTTPPathSelector)_httpServer.ContentProvider).AddPrefix("/gtwsaudio/", new HTTP.HTTPContentProviderFunction(delegate (HTTP.HTTPContext ctx)
			{
				HTTPAudioStream.HandleHTTPAudioStreamRequest(this, ctx);
			}));
			
			
			

			_tcpServer = new TCPServer();
            _tcpServer.Modules.Add('<', xmlserver);
            _tcpServer.Modules.Add('G', _httpServer);
			_tcpServer.Modules.Add('4', _httpServer4);
            _tcpServer.Listen(int.Parse(Configuration["Server.Port"]));

            
            // UPnP forwarding is on unless Server.UPnP is set to 0.
            if (int.Parse(Configuration.GetItem("Server.UPnP", "1")) != 0)
                UPnPHelper.InvokeForwardPort(int.Parse(Configuration["Server.Port"]), System.Net.Sockets.ProtocolType.Tcp, "URadioServer");

        }

        void StopNetServer()
        {
            // Reads the same setting as StartNetServer, so the forwarding rule is removed only
            // when it was requested.
            if (int.Parse(Configuration.GetItem("Server.UPnP", "1")) != 0)
                UPnPHelper.InvokeDeleteForwardingRule();

            if (_tcpServer != null)
            {
                _tcpServer.Close(true);
                _tcpServer.Modules.Clear();
            }
            _tcpServer = null;
            _httpServer = null;
        }

        /// <summary>
        /// Rebinds the listener to a possibly changed Server.Port, keeping its modules; it does
        /// nothing when the network server is not running.
        /// </summary>
        void ReconfigureNetServer()
        {
            if (_tcpServer == null) return;
            _tcpServer.Stop();
            _tcpServer.Listen(int.Parse(Configuration["Server.Port"]));
        }

        public event GetReceiverDelegate OnGetReceiver;

        // controlled instance methods

        public void StartReceiver(uint id)
        {
            if (id == 0) return;
            if (GetReceiver(id) != null) return;

            if (!ServerRunning)
                StartBase();

            if (!Hub.CreateReceiver(id))
                throw new InvalidOperationException("Receiver ID " + id.ToString() + " rejected by hub");

            ISettingsCollection receiverConfig = Configuration.GetSubCollection("Receiver." + id.ToString() + ".");

            PmlDictionary msg = new PmlDictionary{
				{ "CMD", "Configuration" }
			};

            loadConfigurationFromPml(receiverConfig, (PmlDictionary)Hub.SendReceiverMessage(id, msg, true));

            ReceiverManager rm = new ReceiverManager(this, id, receiverConfig);
            // Added to Receivers before Init runs, so lookups by ID already find it during
            // initialization.
            Receivers.Add(rm);
            rm.Init();

        }

        void StopAllReceivers()
        {
            if (Receivers != null)
                foreach (ReceiverManager r in Receivers)
                    r.Shutdown();
            Receivers.Clear();
        }

        /// <summary>
        /// Stopping the last receiver shuts down the whole base server.
        /// </summary>
        public void StopReceiver(uint id)
        {
            ReceiverManager receiverman = GetReceiver(id);
            if (receiverman == null) return;
            receiverman.Shutdown();
            Receivers.Remove(receiverman);
            if (Receivers.Count == 0)
                Shutdown();
        }

        /// <summary>
        /// ServerRunning is set first so re-entrant calls return at once. A failure is logged and
        /// reported as Error status, and ServerRunning stays true, so Shutdown still runs its
        /// teardown.
        /// </summary>
        public void StartBase()
        {
            if (ServerRunning) return;
            ServerRunning = true;

            Log("Server not running, starting...");

            SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus.Starting);
            try
            {
                // A missing Server.Port or port 0 leaves the node running without a network
                // listener.
                if (Configuration.Contains("Server.Port") && int.Parse(Configuration["Server.Port"]) != 0)
                    StartNetServer();

                SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus.Online);

            }
            catch (Exception e)
            {
                SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus.Error);
                Log(e);
            }
        }

        /// <summary>
        /// Stops the network server before the receivers so no new clients arrive during teardown,
        /// then saves the configuration if it changed.
        /// </summary>
        public void Shutdown()
        {
            if (!ServerRunning) return;

            Log("Server shutting down...");

            SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus.ReceiverOffline);

            StopNetServer();
            StopAllReceivers();

            ServerRunning = false;

            SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus.Stopped);

            if (Configuration.Changed)
                Configuration.Save();
        }

        /// <summary>
        /// Beyond Shutdown, also closes the hub connection and removes the PID file.
        /// </summary>
        public void CompleteShutdown()
        {
            Shutdown();

            if (Hub != null)
                Hub.Close();

            KillPidFile();
        }

        /// <summary>
        /// Runs on a pool thread; failures in either step are ignored, and the flag is set at the
        /// end either way.
        /// </summary>
        void RestartSafe(object state)
        {
            try
            {
                Shutdown();
            }
            catch { }

            try
            {
                Hub.Close();
            }
            catch { }

            _restartState = true;
        }

        /// <summary>
        /// The logger is disposed first. It then waits up to 100 × 100 ms, i.e. 10 seconds, for
        /// RestartSafe to finish, plus a further 100 ms, before handing over to the frontend or
        /// exiting with code 0.
        /// </summary>
        public void Restart()
        {
            try
            {
                Log("Restarting server...");
                Logger.Dispose();
            }
            catch { }

            _restartState = false;

            UThreadPool.RunCall(RestartSafe, null);

            for (int t = 0; t < 100; t++)
            {
                if (_restartState)
                    break;
                Thread.Sleep(100);
            }

            Thread.Sleep(100);
            KillPidFile();
            

            if (Frontend != null)
                Frontend.Restart(false);
            else
                Environment.Exit(0);
        }

        public void Reconfigure()
        {
            ReconfigureNetServer();
        }

        /* status */

        public bool ServerRunning { get; private set; }
        internal URadioServer.DraleTor.GTReceiverStatus NodeStatus { get; private set; }

        public IServerFrontend Frontend { get; private set; }

        /// <summary>
        /// Requires Hub to exist, since every change is also sent to it.
        /// </summary>
        void SetNodeStatus(URadioServer.DraleTor.GTReceiverStatus NewStatus)
        {
            NodeStatus = NewStatus;
            if (Frontend != null)
                Frontend.StatusChanged();
            Hub.SendNodeStatus(NewStatus);
        }

        /* Exception & Logging */

        private void ControllerDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // A terminating exception is logged, the frontend is asked to restart and the
                // process exits with code 1; non-fatal ones are only logged.
                if (e.IsTerminating)
                {
                    Log("Unhandled fatal exception detected. Restarting server.");
                    Log("Fatal exception: " + ((Exception) e.ExceptionObject).ToString());

                    if (Frontend != null)
                        Frontend.Restart(true);

                    Environment.Exit(1);
                }
                else
                {
                    Log("Unhandled non-fatal exception detected.");
                    Log((Exception)e.ExceptionObject);
                }
            }
            catch (Exception z)
            {
                Console.WriteLine("Failure while handling unhandled exception:");
                Console.WriteLine(z.ToString());
            }
        }

        void ThreadPool_OnException(UThreadPool sender, UThreadPool.ExceptionEventArgs e)
        {
            Log(e.Exception);
        }

        /// <summary>
        /// Falls back to the console before the logger exists, e.g. when Run's first checkPidFile
        /// logs before init.
        /// </summary>
        void Log(Exception ex)
        {
            if (Logger != null)
                Logger.Log(ex.ToString());
            else
                Console.WriteLine(ex.ToString());
        }

        void Log(string text)
        {
            if (Logger != null)
                Logger.Log(text);
            else
                Console.WriteLine(text);
        }

        /* IServerManager */

        void IServerManager.Start()
        {
            StartBase();
        }

        void IServerManager.Stop()
        {
            Shutdown();
        }

        void IServerManager.Restart()
        {
            Restart();
        }

        bool IServerManager.HubConnected
        {
            get { return HubConnected; }
        }

        int IServerManager.ReceiversCount
        {
            get { return Receivers.Count; }
        }

        /// <summary>
        /// Counts only receivers whose status is Online.
        /// </summary>
        int IServerManager.ReceiversOnline
        {
            get {
                int nrec = 0;
                Receivers.ForEach(delegate(ReceiverManager r)
                {
                    if (r.Status == URadioServer.DraleTor.GTReceiverStatus.Online) nrec++;
                });
                return nrec;
            }
        }

        int IServerManager.Users
        {
            get
            {
                int nusr = 0;
                // Sums the controllers of all receivers.
                Receivers.ForEach(r => nusr += r.ControllersArray.Length);
                return nusr;
            }
        }

        ServerState IServerManager.Status
        {
            // Converts the node status by its numeric value.
            get { return (ServerState) NodeStatus; }
        }
    }
}
