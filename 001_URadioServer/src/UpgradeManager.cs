using System;
using System.IO;
using System.Threading;
using UCIS.Pml;

namespace URadioServer
{
    /// <summary>
    /// Installs the files the hub sends with UPGRADE, then restarts the server.
    /// </summary>
    internal static class UpgradeManager
    {
        /// <summary>
        /// Writes each entry of Files (file name -> content) beside the program.
        /// </summary>
        /// <returns>The number of files written, or -1 when there are none.</returns>
        public static int Upgrade(ServerManager server, PmlDictionary request)
        {
            PmlDictionary files = request.GetChild("Files") as PmlDictionary;
            if (files == null || files.Count == 0) return -1;

            string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            foreach (var file in files)
            {
                Logger.Log("Upgrade: writing " + file.Key);
                // GetFileName keeps only the last part of the key, so "a/b.dll" is written as
                // b.dll beside the program. A value that is not PmlBinary throws, and files
                // already written stay written.
                File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(file.Key)), ((PmlBinary)file.Value).ToByteArray());
            }

            // restart once the reply has gone out
            new Thread(delegate () { Thread.Sleep(1000); server.Restart(); }).Start();
            // This count is returned while the restart thread is still sleeping.
            return files.Count;
        }
    }
}
