/*
 * Console entry point: Main installs the embedded-assembly resolver and passes a console frontend
 * to ServerManager.Run. ServerConsoleManager answers frontend requests by ending the process. For
 * Restart it first starts a new copy of the entry assembly, launched through mono on Unix or
 * macOS.
 */
using System;

namespace URadioServer
{
    public class ServerConsole
    {
        static ServerConsole()
        {
            DependencyLoader.Initialize();
        }

        public static void Main(string[] args)
        {
            // Registering again here is harmless, because Initialize removes the handler before
            // adding it.
            DependencyLoader.Initialize();

            Run(args);
        }

        static void Run(string[] args)
        {
            ServerManager server = new ServerManager();
            server.Run(new ServerConsoleManager());
        }
    }

    class ServerConsoleManager : IServerFrontend
    {
        void IServerFrontend.Restart(bool emergency)
        {
            // On Unix or macOS the path is quoted for mono so that spaces survive. Elsewhere the
            // assembly is started directly. The emergency flag is not used, and the current
            // process exits afterwards.
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                Console.WriteLine("Starting mono " + System.Reflection.Assembly.GetEntryAssembly().Location);
                System.Diagnostics.Process.Start("mono", "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\"");
            }
            else
            {
                Console.WriteLine("Starting " + System.Reflection.Assembly.GetEntryAssembly().Location);
                System.Diagnostics.Process.Start(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
            Environment.Exit(0);
        }

        void IServerFrontend.Exit() { Environment.Exit(0); }
        /// <summary>
        /// The console frontend ignores status changes.
        /// </summary>
        void IServerFrontend.StatusChanged() { }
        ServerFrontendType IServerFrontend.Type { get { return ServerFrontendType.Console; } }
    }
}
