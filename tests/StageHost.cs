/*
 * Runs the agent's controller on one STA thread with a WinForms message loop, and turns each JSON
 * line written to stdout into a queued event. Run posts a call through the StaDispatcher and
 * blocks until it ends, rethrowing any error wrapped in AggregateException; Refusal unwraps the
 * AgentCommandException code. Await and Drain read the queue, and StartShow chains reset, drain,
 * open and wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PptWinAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PptWinAgent.Tests
{
    /// <summary>One UI thread for every class that drives a show.</summary>
    [CollectionDefinition("Stage")]
    public sealed class StageCollection : ICollectionFixture<StageHost>
    {
    }

    /// <summary>
    /// The agent's UI thread as Program sets it up (message loop, StaDispatcher, one controller),
    /// with the events it writes to stdout collected. Calls go to the controller behind the
    /// licence check, as Program makes them once a licence is in force.
    /// </summary>
    public sealed class StageHost : IDisposable
    {
        /// <summary>
        /// Filled by EventWriter on whichever thread writes to stdout, and emptied on the test
        /// thread by Await and Drain.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> _events = new BlockingCollection<Dictionary<string, object>>();
        private readonly Thread _ui;
        private StaDispatcher _dispatcher;
        private ClickerHook _clicker;
        public PowerPointController Controller;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "stage-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Deck, LegacyDeck;

        public StageHost()
        {
            Directory.CreateDirectory(Dir);
            // Output is captured before the UI thread starts, so nothing the controller writes is
            // missed.
            Console.SetOut(new EventWriter(_events));
            var ready = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                _dispatcher = new StaDispatcher();
                Controller = new PowerPointController();
                // Set only after the dispatcher and controller exist, so Run never posts to a null
                // dispatcher.
                ready.Set();
                Application.Run();
                // Reached once ExitThread ends the loop, so the controller is disposed on the
                // thread that created it.
                Controller.Dispose();
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            ready.Wait();
            Deck = DeckBuilder.Sample().Write(Path.Combine(Dir, "sample.pptx"));
            LegacyDeck = Path.Combine(Dir, "sample.ppt");
            // soffice writes sample.ppt next to the sample deck in Dir; its output is read to the
            // end before the wait, so a full pipe cannot stall it.
            using (var soffice = Process.Start(new ProcessStartInfo("soffice", "--headless --convert-to ppt --outdir \"" + Dir + "\" \"" + Deck + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                soffice.StandardOutput.ReadToEnd();
                soffice.WaitForExit();
            }
        }

        /// <summary>
        /// Installs the program's clicker hook once, with the clicker stand-in reading the file
        /// returned, and sets the key options as OPEN_AND_SHOW does.
        /// </summary>
        public string Clicker(bool blockEsc, bool enableBlackKey)
        {
            string keys = Path.Combine(Dir, "keys");
            if (_clicker == null)
            {
                File.WriteAllText(keys, "");
                Environment.SetEnvironmentVariable("WIN32_STANDIN_KEYBOARD", keys);
                Assert.True(Run(c => (_clicker = new ClickerHook(c, _dispatcher)).Install()));
            }
            ClickerHook.BlockEsc = blockEsc;
            ClickerHook.EnableBlackKey = enableBlackKey;
            return keys;
        }

        public T Run<T>(Func<PowerPointController, T> call)
        {
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            _dispatcher.Post(() =>
            {
                // The call runs on the UI thread and hands back its result or exception through
                // the closure; done is set even on failure.
                try { result = call(Controller); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            // A stuck UI thread fails the test with TimeoutException after three minutes instead
            // of hanging the run.
            if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("The UI thread did not answer");
            if (error != null) throw new AggregateException(error);
            return result;
        }

        public void Run(Action<PowerPointController> call)
        {
            // The action becomes a function that returns 0, so both overloads share one dispatch
            // path.
            Run(c => { call(c); return 0; });
        }

        /// <summary>The refusal code of a call that must fail.</summary>
        public string Refusal(Action<PowerPointController> call)
        {
            var ex = Assert.Throws<AggregateException>(() => Run(call));
            return Assert.IsType<AgentCommandException>(ex.InnerException).ErrorCode;
        }

        public void Drain()
        {
            Dictionary<string, object> ignored;
            while (_events.TryTake(out ignored)) { }
        }

        /// <summary>The payload of the next event of that name; others before it are passed over.</summary>
        public Dictionary<string, object> Await(string name, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            Dictionary<string, object> ev;
            TimeSpan left;
            // Each wait uses only the time left before the deadline, never less than zero, so the
            // whole call is bounded however many other events pass.
            while (_events.TryTake(out ev, (left = until - DateTime.UtcNow) > TimeSpan.Zero ? left : TimeSpan.Zero))
            {
                if ((string)ev["event"] == name) return (Dictionary<string, object>)ev["payload"];
            }
            throw new TimeoutException("No " + name + " event");
        }

        /// <summary>Stops any show, then starts one of the deck on the primary screen.</summary>
        public Dictionary<string, object> StartShow(string deck = null, int startSlide = 1)
        {
            Run(c => c.StopShow("TEST_RESET"));
            Drain();
            Run(c => c.OpenAndShow(deck ?? Deck, "", startSlide));
            return Await("SHOW_STARTED");
        }

        public void Dispose()
        {
            // PowerPoint is killed before the loop ends; Join then waits at most ten seconds for
            // the thread.
            Run(c => c.ForceKill());
            if (_clicker != null) Run(c => _clicker.Dispose());
            _dispatcher.Post(Application.ExitThread);
            _ui.Join(10000);
        }

        private sealed class EventWriter : TextWriter
        {
            private readonly BlockingCollection<Dictionary<string, object>> _sink;
            private readonly StringBuilder _line = new StringBuilder();

            public EventWriter(BlockingCollection<Dictionary<string, object>> sink)
            {
                _sink = sink;
            }

            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// A newline ends the current line, which is parsed as a JSON object and queued if not
            /// empty; carriage returns are dropped, so CRLF output parses the same.
            /// </summary>
            public override void Write(char value)
            {
                lock (_line)
                {
                    if (value == '\n')
                    {
                        if (_line.Length > 0) _sink.Add(JsonCodec.DeserializeObject(_line.ToString()));
                        _line.Clear();
                    }
                    else if (value != '\r') _line.Append(value);
                }
            }
        }
    }
}
