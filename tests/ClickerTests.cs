using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace PptWinAgent.Tests
{
    [Collection("Stage")]
    public sealed class ClickerTests
    {
        private readonly StageHost _host;

        public ClickerTests(StageHost host)
        {
            _host = host;
        }

        private static string Step(Dictionary<string, object> ev)
        {
            // Formats a step as "slide.click"; slide 1 at click 2 gives "1.2".
            return ev["slideIndex"] + "." + ev["clickIndex"];
        }

        private static int ShowState()
        {
            return new PowerPoint.Application().SlideShowWindows[1].View.State;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then asserts once more so that a
            // timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void ClickerKeysDriveTheShowThroughTheHook()
        {
            string keys = _host.Clicker(blockEsc: true, enableBlackKey: false);
            _host.StartShow();
            _host.Await("SLIDE_CHANGED");
            File.AppendAllText(keys, "34\n");
            Assert.Equal("1.1", Step(_host.Await("SLIDE_CHANGED")));
            File.AppendAllText(keys, "0xB0\n");
            Assert.Equal("1.2", Step(_host.Await("SLIDE_CHANGED")));
            File.AppendAllText(keys, "33\n");
            Assert.Equal("1.1", Step(_host.Await("SLIDE_CHANGED")));
            // Esc and B are swallowed: the PageDown after them is the next thing the show sees.
            File.AppendAllText(keys, "27\n66\n34\n");
            Assert.Equal("1.2", Step(_host.Await("SLIDE_CHANGED")));
            Assert.True(_host.Run(c => c.IsShowing));
            Assert.Equal(1, ShowState());
            // Turns the black key on; the test goes on appending to the same keys file.
            _host.Clicker(blockEsc: true, enableBlackKey: true);
            File.AppendAllText(keys, "66\n");
            WaitFor(() => ShowState() == 3);
            File.AppendAllText(keys, "190\n");
            WaitFor(() => ShowState() == 1);
            _host.Run(c => c.StopShow(""));
        }

        [Fact]
        public void EscReachesTheShowAndThePollReportsUserEnd()
        {
            string keys = _host.Clicker(blockEsc: false, enableBlackKey: false);
            _host.StartShow();
            File.AppendAllText(keys, "27\n");
            // With blockEsc off, Esc reaches the show and ends it, and the agent reports the
            // reason as USER_END.
            Assert.Equal("USER_END", _host.Await("SHOW_ENDED")["reason"]);
            Assert.False(_host.Run(c => c.IsShowing));
            Assert.Equal(IntPtr.Zero, PptWinAgent.SystemGuard.FindPowerPointSlideShowWindow());
        }
    }
}
