/*
 * Writes log lines to the console, to a UTF-8 log file that is appended to, and to the server
 * manager's hub. The static Logger facade forwards every call to one shared RSLogger held in an
 * internal field, so that field must be assigned before any call. Each entry goes through
 * WriteLine. WriteLine locks around file access and keeps the file near 1 MB by copying it to a
 * .old file and truncating it. It reports its own failures on the console instead of throwing.
 */
using System;
using System.Text;
using System.IO;

namespace URadioServer
{
    public class Logger
    {
        internal static RSLogger _logger;

        public static void Log(string S)
        {
            _logger.Log(S);
        }
        public static void LogA(string S)
        {
            _logger.Log(S);
        }
        /// <summary>
        /// Unlike RSLogger.Log(Exception), this writes the exception text without an "Exception: "
        /// prefix, and like the other facade methods it also reaches the hub.
        /// </summary>
        public static void LogA(Exception E)
        {
            _logger.Log(E.ToString());
        }
    }
    internal class LogEntryEventArgs : EventArgs
    {
        public LogEntryEventArgs(string message)
        {
            this.Message = message;
        }

        public string Message { get; private set; }
    }
    /// <summary>
    /// Provides logging functions and ties in with console, log file and hub.
    /// </summary>
    internal class RSLogger : IDisposable
    {
        // Constants

        const int MaxSize = 1048576;    // 1 MB

        // Fields

        private StreamWriter _filewriter = null;
        private string _filename;
        private ServerManager _servermanager = null;
        private bool _stdout = true;

        /// <summary>
        /// If the file cannot be opened, the writer stays null and the logger still writes to the
        /// console and the hub.
        /// </summary>
        public RSLogger(string Filename, ServerManager Manager, bool StdOut)
        {
            _stdout = StdOut;

            _servermanager = Manager;
            _filename = Filename;
            try
            {
                // OpenOrCreate followed by the seek to the end appends to an existing log instead
                // of overwriting it, and FileShare.Read lets others read the file while it is
                // open.
                FileStream fs = File.Open(_filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                fs.Seek(0, SeekOrigin.End);
                _filewriter = new StreamWriter(fs, Encoding.UTF8);
                _filewriter.AutoFlush = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Logger: Could not open log file: " + ex.Message);
                _filewriter = null;
            }
        }

        /// <summary>
        /// Clearing the manager stops any later log call from forwarding to the hub.
        /// </summary>
        public void Dispose()
        {
            _servermanager = null;
            if (_filewriter != null)
            {
                _filewriter.Dispose();
            }
            _filewriter = null;
        }

        /// <summary>
        /// Writes a line to the output.
        /// </summary>
        void WriteLine(string s, bool tohub)
        {
            try
            {
                if (_stdout)
                {
                    Console.WriteLine(s);
                }

                lock (this)
                {
                    if (_filewriter != null)
                    {
                        _filewriter.WriteLine("[" + DateTime.Now.ToUniversalTime().ToString() + "] " + s);
                        // The size is checked after writing, so the file can pass MaxSize by one
                        // line before it is emptied. A failed copy is ignored and the file is
                        // still truncated, so that content is lost.
                        if (_filewriter.BaseStream.Length > MaxSize)
                        {
                            _filewriter.Flush();
                            try
                            {
                                File.Copy(_filename, _filename + ".old", true);
                            }
                            catch { }
                            _filewriter.BaseStream.SetLength(0);
                        }
                    }
                }

                // The hub send happens outside the lock, and LogNoHub entries skip it.
                if (tohub && _servermanager != null && _servermanager.Hub != null)
                {
                    _servermanager.Hub.SendLog(s);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Logger: Could not write log entry: " + ex.Message);
            }
        }

        //---- Public Logging Methods ----------------------------

        public void LogNoHub(string s)
        {
            WriteLine(s, false);
        }
        
        public void Log(string s)
        {
            WriteLine(s, true);
        }

        public void Log(Exception ex)
        {
            Log("Exception: " + ex.ToString());
        }
    }
}
