/*
 * Starts the built agent under mono with stdin, stdout and stderr redirected, and turns every
 * stdout line into a parsed JSON object on one blocking queue. Tests either write raw lines with
 * SendLine or use Send, which tags a command with a fresh id and reads the queue until that
 * command's ACK. Send and Next draw from the same queue, so events come out strictly in arrival
 * order. Dispose ends the agent's input and waits for it to exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using PptWinAgent;

namespace PptWinAgent.Tests
{
    /// <summary>
    /// The built agent started as the host starts it: commands on stdin, events read from stdout.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Events from every command share this queue, so an event that arrives before a command's
        /// ACK lands in that command's list and is not kept for later.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> _events = new BlockingCollection<Dictionary<string, object>>();
        private int _nextId;

        public AgentProcess()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PptWinAgent.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            _process = Process.Start(start);
            // A null line marks the end of the stream and is not queued.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _events.Add(JsonCodec.DeserializeObject(e.Data)); };
            // Stderr is read and thrown away so that a full error pipe cannot block the child.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void SendLine(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Sends a command and returns its events up to and including its ACK.</summary>
        public List<Dictionary<string, object>> Send(string cmd, object payload = null)
        {
            // Interlocked makes ids t1, t2, … unique even when commands are sent from several
            // threads.
            string id = "t" + System.Threading.Interlocked.Increment(ref _nextId);
            var request = new Dictionary<string, object> { {"v", 1}, {"id", id}, {"cmd", cmd}, {"payload", payload ?? new Dictionary<string, object>()} };
            SendLine(JsonCodec.Serialize(request));
            var got = new List<Dictionary<string, object>>();
            while (true)
            {
                var ev = Next();
                got.Add(ev);
                // Only an ACK carrying this command's id ends the loop; ACKs for other ids are
                // kept in the list like any other event.
                if ((string)ev["event"] == "ACK" && JsonCodec.GetString(ev, "id", "") == id) return got;
            }
        }

        public Dictionary<string, object> Next()
        {
            Dictionary<string, object> ev;
            // Each wait is bounded at 30 seconds, so a silent agent fails the test instead of
            // hanging it.
            if (!_events.TryTake(out ev, TimeSpan.FromSeconds(30))) throw new TimeoutException("The agent did not answer");
            return ev;
        }

        public void Dispose()
        {
            try
            {
                // Closing stdin ends the agent's input; if it has not exited within 10 seconds it
                // is killed.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(10000)) _process.Kill();
            }
            finally { _process.Dispose(); }
        }
    }
}
