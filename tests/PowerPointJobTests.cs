/*
 * Drives the agent's PowerPointController end to end through the shared StageHost, so every call
 * runs on its one UI thread and every event is read back from what the controller writes to
 * stdout. The host, its controller and any running show outlive each test, so most tests first
 * stop whatever show is up and drain old events, then act and Await the event they expect. The
 * tests cover inspection, preloading, PDF export, conversion, navigation, stopping, reattaching
 * and crash detection, plus the refusal codes for encrypted, missing, corrupt or busy input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PptWinAgent;
using Xunit;

namespace PptWinAgent.Tests
{
    /// <summary>
    /// Joins the Stage collection, so this class shares the single StageHost fixture, with its UI
    /// thread and controller, with every other class that drives a show.
    /// </summary>
    [Collection("Stage")]
    public sealed class PowerPointJobTests
    {
        private readonly StageHost _host;

        public PowerPointJobTests(StageHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Convert.ToInt32 lets the assertion hold whatever numeric type the payload value is boxed
        /// as, where a direct cast would throw.
        /// </summary>
        private static int Int(Dictionary<string, object> d, string key)
        {
            return Convert.ToInt32(d[key]);
        }

        /// <summary>
        /// A fresh 32-digit hex prefix keeps each test's paths apart inside the shared host
        /// directory; only the path is built, and nothing is created.
        /// </summary>
        private string Temp(string name)
        {
            return Path.Combine(_host.Dir, Guid.NewGuid().ToString("N") + "-" + name);
        }

        [Fact]
        public void InspectReportsTheDeckWithThumbnails()
        {
            // A show left running would make this inspection fail with COM_BUSY, and Drain keeps
            // an earlier INSPECT_PROGRESS from being read below.
            _host.Run(c => c.StopShow(""));
            _host.Drain();
            string thumbs = Temp("thumbs");
            var report = _host.Run(c => c.InspectPpt(_host.Deck, thumbs, "inspect-1"));
            Assert.Equal(4, Int(report, "slideCount"));
            Assert.Equal("16:9", report["aspectRatio"]);
            var size = (Dictionary<string, object>)report["slideSizePx"];
            Assert.Equal(1280, Int(size, "w"));
            Assert.Equal(720, Int(size, "h"));
            Assert.Equal(1, Int(report, "mediaCount"));
            Assert.Contains("Stage Missing Font", (List<string>)report["missingFonts"]);
            Assert.DoesNotContain("DejaVu Sans", (List<string>)report["missingFonts"]);
            var warning = ((List<Dictionary<string, object>>)report["videoCodecWarnings"]).Single();
            Assert.Equal("HEVC (H.265)", warning["codec"]);
            var notes = (List<Dictionary<string, object>>)report["notes"];
            // There is one note per slide, in slide order, and a slide without notes gives an
            // empty string, so the list index plus one is the slide number.
            Assert.Equal(new[] { "Greet the room", "Play the clip", "", "Only if asked" }, notes.Select(n => (string)n["text"]).ToArray());
            var texts = (List<Dictionary<string, object>>)report["slideTexts"];
            Assert.Equal("Opening Welcome", texts[0]["text"]);
            // 4.jpg is the fourth and last slide's thumbnail; at 640 by 360 it is half the 1280 by
            // 720 slide size checked above.
            using (var thumb = Image.FromFile(Path.Combine(thumbs, "4.jpg")))
            {
                Assert.Equal(640, thumb.Width);
                Assert.Equal(360, thumb.Height);
            }
            var progress = _host.Await("INSPECT_PROGRESS");
            Assert.Equal(4, Int(progress, "done"));
            Assert.Equal(4, Int(progress, "total"));
        }

        [Fact]
        public void PreloadedDeckIsReusedByTheShow()
        {
            _host.Run(c => c.StopShow(""));
            string deck = DeckBuilder.Sample().Write(Temp("preload.pptx"));
            _host.Run(c => c.Preload(deck));
            // Rewritten after the preload: a show that opened the file again would count two slides.
            new DeckBuilder().Add("One").Add("Two").Write(deck);
            // The first show must use the preloaded copy, so it still counts the sample's 4
            // slides.
            var started = _host.StartShow(deck);
            Assert.Equal(4, Int(started, "totalSlides"));
            _host.Run(c => c.StopShow(""));
            // The second show opens the rewritten file and counts 2 slides, so a preload serves
            // one show only.
            Assert.Equal(2, Int(_host.StartShow(deck), "totalSlides"));
            _host.Run(c => c.StopShow(""));
        }

        [Fact]
        public void PdfBackupIsWritten()
        {
            _host.Run(c => c.StopShow(""));
            string outPath = Path.Combine(Temp("backup"), "deck.pdf");
            Assert.Equal(outPath, _host.Run(c => c.ExportPdfBackup(_host.Deck, outPath)));
            // Every PDF file starts with the ASCII bytes %PDF.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(outPath), 0, 4));
        }

        [Fact]
        public void LegacyDeckIsConvertedToPptx()
        {
            _host.Run(c => c.StopShow(""));
            string outPath = Temp("converted.pptx");
            _host.Run(c => c.ConvertPptToPptx(_host.LegacyDeck, outPath));
            // A pptx is a zip package, so finding ppt/presentation.xml shows the output is in the
            // new format.
            using (var zip = ZipFile.OpenRead(outPath)) Assert.NotNull(zip.GetEntry("ppt/presentation.xml"));
            var report = _host.Run(c => c.InspectPpt(outPath, "", "inspect-2"));
            Assert.Equal(4, Int(report, "slideCount"));
            Assert.Equal("Greet the room", ((List<Dictionary<string, object>>)report["notes"])[0]["text"]);
        }

        [Fact]
        public void ShowStartsLayeredAndReportsTheFirstSlide()
        {
            // Both windows exist before the show starts; the layer report must show the controller
            // put the show above the backdrop and the HUD above the show.
            IntPtr backdrop = Win32Windows.Create("backdrop-show", 0, 0, 1280, 1024);
            IntPtr hud = Win32Windows.Create("hud-show", 0, 0, 200, 50);
            try
            {
                _host.Run(c => c.StopShow(""));
                _host.Drain();
                var started = _host.Run(c => c.OpenAndShow(_host.LegacyDeck, "", 1, null, backdrop, hud, "launch-7"));
                Assert.Equal(started["filePath"], _host.Await("SHOW_STARTED")["filePath"]);
                // Slide 4 lies past the last visible slide, so lastVisibleSlideIndex is 3 while
                // totalSlides is 4.
                Assert.Equal(3, Int(started, "lastVisibleSlideIndex"));
                Assert.Equal("launch-7", started["launchId"]);
                var layers = (Dictionary<string, object>)started["layerDiag"];
                Assert.True((bool)layers["pptAboveBackdrop"]);
                Assert.True((bool)layers["hudAboveShow"]);
                Assert.True((bool)layers["boundsMatchPin"]);
                var slide = _host.Await("SLIDE_CHANGED");
                Assert.Equal(1, Int(slide, "currentSlide"));
                Assert.Equal(4, Int(slide, "totalSlides"));
                Assert.True(_host.Run(c => c.IsShowing));
            }
            finally
            {
                _host.Run(c => c.StopShow(""));
                Win32Windows.DestroyWindow(backdrop);
                Win32Windows.DestroyWindow(hud);
            }
        }

        [Fact]
        public void NextPlaysClicksThenSlidesUntilTheLastVisibleSlide()
        {
            // The first SLIDE_CHANGED, for slide 1 before any click, is taken here, so the loop
            // sees only its five steps.
            _host.StartShow();
            _host.Await("SLIDE_CHANGED");
            var seen = new List<string>();
            for (int i = 0; i < 5; i++)
            {
                _host.Run(c => c.NextSlide());
                var ev = _host.Await("SLIDE_CHANGED");
                seen.Add(Int(ev, "slideIndex") + "." + Int(ev, "clickIndex"));
            }
            // Slide 1 has two click builds, slide 2 none and slide 3 one; each Next plays the next
            // build and leaves a slide only when all of its builds have played.
            Assert.Equal(new[] { "1.1", "1.2", "2.0", "3.0", "3.1" }, seen);
            // A sixth Next at the last visible slide raises LAST_SLIDE_REACHED instead of moving
            // to slide 4, and the show keeps running.
            _host.Run(c => c.NextSlide());
            var last = _host.Await("LAST_SLIDE_REACHED");
            Assert.Equal(3, Int(last, "slideIndex"));
            Assert.True(_host.Run(c => c.IsShowing));
            _host.Run(c => c.StopShow(""));
        }

        [Fact]
        public void PrevGoesBackToThePreviousSlideFullyBuilt()
        {
            _host.StartShow(startSlide: 2);
            _host.Drain();
            _host.Run(c => c.PrevSlide());
            var ev = _host.Await("SLIDE_CHANGED");
            Assert.Equal(1, Int(ev, "slideIndex"));
            // Going back lands on slide 1 with both of its builds already played, so clickIndex is
            // 2 rather than 0.
            Assert.Equal(2, Int(ev, "clickIndex"));
            _host.Run(c => c.StopShow(""));
        }

        [Fact]
        public void GotoClampsToTheDeck()
        {
            _host.StartShow();
            _host.Await("SLIDE_CHANGED");
            // 99 is clamped to slide 4, the deck's last slide, even though it lies past the last
            // visible one; 0 is clamped up to slide 1.
            _host.Run(c => c.GotoSlide(99));
            Assert.Equal(4, Int(_host.Await("SLIDE_CHANGED"), "slideIndex"));
            _host.Run(c => c.GotoSlide(0));
            Assert.Equal(1, Int(_host.Await("SLIDE_CHANGED"), "slideIndex"));
            _host.Run(c => c.StopShow(""));
        }

        [Fact]
        public void MediaToggleActsOnlyOnASlideWithMedia()
        {
            _host.StartShow();
            Assert.False((bool)_host.Await("SLIDE_CHANGED")["hasMediaOnSlide"]);
            // On a slide without media the toggle does nothing and returns false; on slide 2 each
            // toggle returns true.
            Assert.False(_host.Run(c => c.MediaToggle()));
            _host.Run(c => c.GotoSlide(2));
            Assert.True((bool)_host.Await("SLIDE_CHANGED")["hasMediaOnSlide"]);
            Assert.True(_host.Run(c => c.MediaToggle()));
            Assert.True(_host.Run(c => c.MediaToggle()));
            _host.Run(c => c.StopShow(""));
        }

        [Fact]
        public void StopEndsTheShowAndClosesItsWindow()
        {
            _host.StartShow();
            Assert.NotEqual(IntPtr.Zero, SystemGuard.FindPowerPointSlideShowWindow());
            // A null reason is reported as CMD_STOP, and after the stop the slide-show window is
            // gone, not just hidden.
            _host.Run(c => c.StopShow(null));
            Assert.Equal("CMD_STOP", _host.Await("SHOW_ENDED")["reason"]);
            Assert.False(_host.Run(c => c.IsShowing));
            Assert.Equal(IntPtr.Zero, SystemGuard.FindPowerPointSlideShowWindow());
            Assert.Equal("SHOW_NOT_RUNNING", _host.Refusal(c => c.NextSlide()));
        }

        [Fact]
        public void ReattachFindsTheRunningShow()
        {
            _host.StartShow();
            _host.Run(c => c.GotoSlide(3));
            // The second controller is built on the UI thread like the first, so ReattachShow has
            // to find the show that the first controller started.
            var other = _host.Run(c => new PowerPointController());
            try
            {
                var report = _host.Run(c => other.ReattachShow());
                Assert.True((bool)report["reattached"]);
                Assert.Equal(3, Int(report, "slideIndex"));
                Assert.Equal(4, Int(report, "totalSlides"));
                Assert.Equal(Path.GetFullPath(_host.Deck), report["filePath"]);
                Assert.True(_host.Run(c => other.IsShowing));
            }
            finally
            {
                _host.Run(c => other.Dispose());
                _host.Run(c => c.StopShow(""));
            }
        }

        [Fact]
        public void ForceKillEndsTheShowAsACrash()
        {
            _host.StartShow();
            // ForceKill must report a count of at least one while a show runs, and the show then
            // ends with reason CRASH.
            Assert.True(_host.Run(c => c.ForceKill()) >= 1);
            Assert.Equal("CRASH", _host.Await("SHOW_ENDED")["reason"]);
            Assert.Equal(0, SystemGuard.CountPowerPointProcesses());
            Assert.False(_host.Run(c => c.IsPowerPointAlive));
            var report = _host.Run(c => c.ReattachShow());
            // With no PowerPoint process left, ReattachShow gives its reason in the report instead
            // of throwing.
            Assert.Equal("NO_POWERPOINT_PROCESS", report["reason"]);
        }

        [Fact]
        public void PollReportsPowerPointLostWhenItsProcessIsKilled()
        {
            _host.StartShow();
            // The process is killed from outside, so only the controller's own polling can notice
            // it and raise POWERPOINT_LOST.
            foreach (var p in Process.GetProcessesByName("POWERPNT")) using (p) p.Kill();
            var lost = _host.Await("POWERPOINT_LOST");
            Assert.Equal("0x800706BA", lost["hresult"]);
            Assert.False(_host.Run(c => c.IsShowing));
            Assert.Equal(IntPtr.Zero, SystemGuard.FindPowerPointSlideShowWindow());
        }
    
        [Fact]
        public void EncryptedAndMissingFilesAreRefusedBeforePowerPoint()
        {
            // Killing PowerPoint first means the final process count of 0 shows that no refusal
            // below started it.
            _host.Run(c => c.ForceKill());
            string encrypted = Temp("locked.pptx");
            // The Ole2Magic header bytes, then four zero bytes, under a .pptx name, which
            // IsFileEncryptedFast treats as encrypted.
            File.WriteAllBytes(encrypted, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0, 0 });
            Assert.Equal("FILE_ENCRYPTED", _host.Refusal(c => c.OpenAndShow(encrypted, "", 1)));
            Assert.Equal("FILE_ENCRYPTED", _host.Refusal(c => c.ExportPdfBackup(encrypted, Temp("x.pdf"))));
            Assert.Equal("FILE_ENCRYPTED", _host.Refusal(c => c.ConvertPptToPptx(encrypted, Temp("x.pptx"))));
            // InspectPpt does not refuse an encrypted file but reports isEncrypted, and Preload
            // accepts it without throwing.
            Assert.True((bool)_host.Run(c => c.InspectPpt(encrypted, "", "i"))["isEncrypted"]);
            _host.Run(c => c.Preload(encrypted));
            Assert.Equal("FILE_NOT_FOUND", _host.Refusal(c => c.OpenAndShow(Temp("absent.pptx"), "", 1)));
            Assert.Equal("FILE_NOT_FOUND", _host.Refusal(c => c.InspectPpt("", "", "i")));
            Assert.Equal(0, SystemGuard.CountPowerPointProcesses());
        }

        [Fact]
        public void UnreadableDeckIsCorrupt()
        {
            string broken = Temp("broken.pptx");
            // Plain text under a .pptx name cannot be read as a deck, so both calls refuse it with
            // FILE_CORRUPT and no show is left.
            File.WriteAllText(broken, "not a presentation");
            Assert.Equal("FILE_CORRUPT", _host.Refusal(c => c.InspectPpt(broken, "", "i")));
            Assert.Equal("FILE_CORRUPT", _host.Refusal(c => c.OpenAndShow(broken, "", 1)));
            Assert.False(_host.Run(c => c.IsShowing));
        }

        [Fact]
        public void DeckJobsAreBusyDuringAShow()
        {
            _host.StartShow();
            // While a show runs, the deck jobs are refused with COM_BUSY rather than run.
            Assert.Equal("COM_BUSY", _host.Refusal(c => c.InspectPpt(_host.Deck, "", "i")));
            Assert.Equal("COM_BUSY", _host.Refusal(c => c.ExportPdfBackup(_host.Deck, Temp("b.pdf"))));
            Assert.Equal("COM_BUSY", _host.Refusal(c => c.ConvertPptToPptx(_host.LegacyDeck, Temp("b.pptx"))));
            _host.Run(c => c.StopShow(""));
        }

        [Theory]
        [InlineData(9144000, 6858000, "4:3")]
        [InlineData(9144000, 5715000, "16:10")]
        [InlineData(6858000, 12192000, "9:16")]
        [InlineData(12192000, 4000000, "16:9")]
        public void AspectRatioIsClassified(long width, long height, string expected)
        {
            // 9144000 by 6858000 is exactly 4:3, 9144000 by 5715000 is 1.6 (16:10), and 6858000 by
            // 12192000 is 0.5625 (9:16); 12192000 by 4000000, about 3.05, matches none of these
            // and is still expected as 16:9.
            var builder = new DeckBuilder().Add("Only");
            builder.WidthEmu = width;
            builder.HeightEmu = height;
            string deck = builder.Write(Temp("ratio.pptx"));
            Assert.Equal(expected, _host.Run(c => c.InspectPpt(deck, "", "i"))["aspectRatio"]);
        }

        [Fact]
        public void DeckWithEverySlideHiddenCountsTheLastSlide()
        {
            string deck = new DeckBuilder().Add("A", hidden: true).Add("B", hidden: true).Write(Temp("hidden.pptx"));
            var started = _host.StartShow(deck);
            // With every slide hidden there is no visible slide, so the last slide of the deck,
            // index 2, serves both in the start report and in LAST_SLIDE_REACHED.
            Assert.Equal(2, Int(started, "lastVisibleSlideIndex"));
            _host.Run(c => c.GotoSlide(2));
            _host.Run(c => c.NextSlide());
            Assert.Equal(2, Int(_host.Await("LAST_SLIDE_REACHED"), "lastVisibleSlideIndex"));
            _host.Run(c => c.StopShow(""));
        }
}
}
