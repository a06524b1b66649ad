// Stand-in for PowerPoint's automation server, for machines without Office. It is not PowerPoint:
// it answers the late-bound calls that the agent makes, reading decks itself and handing
// conversions to LibreOffice, so that the agent's own code runs unchanged. Slides are not rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PowerPoint
{
    /// <summary>
    /// One shared server stands behind every Application, like PowerPoint's single instance. Its
    /// process is a child named POWERPNT; once that has died, every call throws as on a dead server.
    /// </summary>
    internal sealed class Server
    {
        private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);
        private static readonly object StartLock = new object();
        private static Server _current;

        public readonly object Sync = new object();
        public readonly List<SlideShowWindow> ShowWindows = new List<SlideShowWindow>();
        public int DisplayAlerts;
        public int AutomationSecurity;
        private readonly Process _process;

        private Server()
        {
            string dir = Path.Combine(Path.GetTempPath(), "powerpoint-standin-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "POWERPNT");
            if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
            _process = Process.Start(new ProcessStartInfo(exe, "infinity") { UseShellExecute = false });
            // As on Windows, the windows of a process go with it.
            _process.EnableRaisingEvents = true;
            _process.Exited += (s, e) => { lock (Sync) foreach (var w in ShowWindows.ToArray()) w.Close(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { _process.Kill(); } catch { } };
        }

        public static Server Connect()
        {
            lock (StartLock)
            {
                if (_current == null || _current._process.HasExited) _current = new Server();
                return _current;
            }
        }

        /// <summary>Throws as a call on a dead server does.</summary>
        public void Check()
        {
            if (!_process.HasExited) return;
            throw new COMException("The RPC server is unavailable.", RPC_S_SERVER_UNAVAILABLE);
        }
    }

    /// <summary>Every member runs under the server's lock, after checking that it is alive.</summary>
    public abstract class ServerObject
    {
        internal readonly Server S;

        internal ServerObject(Server server)
        {
            S = server;
        }

        internal T Call<T>(Func<T> f)
        {
            lock (S.Sync)
            {
                S.Check();
                return f();
            }
        }

        internal void Call(Action a)
        {
            Call(() => { a(); return 0; });
        }
    }

    public class Application : ServerObject
    {
        public Application() : base(Server.Connect())
        {
        }

        public string Version => Call(() => "16.0");

        public int DisplayAlerts
        {
            get { return Call(() => S.DisplayAlerts); }
            set { Call(() => { S.DisplayAlerts = value; }); }
        }

        public int AutomationSecurity
        {
            get { return Call(() => S.AutomationSecurity); }
            set { Call(() => { S.AutomationSecurity = value; }); }
        }

        public Presentations Presentations => Call(() => new Presentations(S));

        public SlideShowWindows SlideShowWindows => Call(() => new SlideShowWindows(S));
    }

    public class Presentations : ServerObject
    {
        internal Presentations(Server server) : base(server)
        {
        }

        public Presentation Open(string fileName, int readOnly, int untitled, int withWindow)
        {
            return Call(() => new Presentation(S, DeckReader.Read(fileName)));
        }
    }

    public class SlideShowWindows : ServerObject
    {
        internal SlideShowWindows(Server server) : base(server)
        {
        }

        public int Count => Call(() => S.ShowWindows.Count);

        public SlideShowWindow this[int index] => Call(() => S.ShowWindows[index - 1]);
    }
}
