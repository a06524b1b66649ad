/*
 * Tests rules that need no running show: the fast encrypted-file check, the clicker key map and
 * the stage window layering. The encryption tests join byte parts into temp files to see which
 * extension, header and signature position count as encrypted. The key-map tests run each key code
 * under every option pair, and the layering tests make real top-level windows and check
 * SystemGuard's inspection, enforcement and bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using PptWinAgent;
using Xunit;

namespace PptWinAgent.Tests
{
    public sealed class EncryptedFileRulesTests
    {
        /// <summary>
        /// The header that every case expected to be encrypted begins with.
        /// </summary>
        private static readonly byte[] Ole2Magic = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        /// <summary>
        /// Writes the parts in order to a new temp file; the extension decides which rule the check
        /// applies.
        /// </summary>
        private static string Write(string ext, params byte[][] parts)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
            using (var fs = File.Create(path))
            {
                foreach (var part in parts) fs.Write(part, 0, part.Length);
            }
            return path;
        }

        [Fact]
        public void OoxmlIsEncryptedOnlyInsideACompoundFile()
        {
            // A .pptx counts as encrypted only when it begins with the compound-file header; a
            // real zip, the same header under .pdf, and a two-byte file too short for the header
            // do not.
            Assert.True(PowerPointController.IsFileEncryptedFast(Write(".pptx", Ole2Magic, new byte[512])));
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("ppt/presentation.xml");
            Assert.False(PowerPointController.IsFileEncryptedFast(zip));
            Assert.False(PowerPointController.IsFileEncryptedFast(Write(".pdf", Ole2Magic, new byte[512])));
            Assert.False(PowerPointController.IsFileEncryptedFast(Write(".pptx", new byte[] { 0xD0, 0xCF })));
        }

        [Fact]
        public void LegacyPptNeedsAnEncryptionSignatureInItsHeadOrTail()
        {
            byte[] marker = Encoding.Unicode.GetBytes("Microsoft Enhanced Cryptographic Provider");
            // For .ppt the header alone is not enough: 4096 zero bytes after it hold no signature.
            Assert.False(PowerPointController.IsFileEncryptedFast(Write(".ppt", Ole2Magic, new byte[4096])));
            Assert.True(PowerPointController.IsFileEncryptedFast(Write(".ppt", Ole2Magic, new byte[100], Encoding.Unicode.GetBytes("EncryptedSummary"))));
            // The 8-byte header and 700 KiB of zeros put the marker past the first 512 KiB, but
            // with only 100 bytes after it the marker lies inside the last 256 KiB, so it is
            // found.
            Assert.True(PowerPointController.IsFileEncryptedFast(Write(".pps", Ole2Magic, new byte[700 * 1024], marker, new byte[100])));
            // Past the first 512 KiB and before the last 256 KiB nothing is scanned.
            Assert.False(PowerPointController.IsFileEncryptedFast(Write(".ppt", Ole2Magic, new byte[600 * 1024], marker, new byte[300 * 1024])));
            // ASCII text is not the UTF-16LE signature.
            Assert.False(PowerPointController.IsFileEncryptedFast(Write(".ppt", Ole2Magic, Encoding.ASCII.GetBytes("EncryptedSummary EncryptedSummary"))));
        }

        [Fact]
        public void MissingFileThrows()
        {
            // A missing file raises FileNotFoundException instead of being reported as not
            // encrypted.
            Assert.Throws<FileNotFoundException>(() => PowerPointController.IsFileEncryptedFast(Path.Combine(Path.GetTempPath(), "no-such-deck.pptx")));
        }
    }

    public sealed class ClickerKeyMapTests
    {
        [Theory]
        [InlineData(0x22, ClickerAction.Next)]
        [InlineData(0x27, ClickerAction.Next)]
        [InlineData(0x28, ClickerAction.Next)]
        [InlineData(0x20, ClickerAction.Next)]
        [InlineData(0xB0, ClickerAction.Next)]
        [InlineData(0x21, ClickerAction.Prev)]
        [InlineData(0x25, ClickerAction.Prev)]
        [InlineData(0x26, ClickerAction.Prev)]
        [InlineData(0xB1, ClickerAction.Prev)]
        [InlineData(0x41, ClickerAction.None)]
        public void NavigationKeysIgnoreTheOptions(int vKey, ClickerAction expected)
        {
            // Every navigation key must map the same way under all four blockEsc and black-key
            // pairs; the last row's key maps to None.
            foreach (bool blockEsc in new[] { false, true })
                foreach (bool black in new[] { false, true })
                    Assert.Equal(expected, ClickerKeyMap.MapKeyboardVKey(vKey, blockEsc, black));
        }

        [Theory]
        [InlineData(0x1B)]
        [InlineData(0x74)]
        public void EscAndF5AreSwallowedOnlyWhenBlocked(int vKey)
        {
            // With blocking on, these keys are swallowed as IgnoredControl; with blocking off they
            // map to None, even with black keys on.
            Assert.Equal(ClickerAction.IgnoredControl, ClickerKeyMap.MapKeyboardVKey(vKey, true, false));
            Assert.Equal(ClickerAction.None, ClickerKeyMap.MapKeyboardVKey(vKey, false, true));
        }

        [Theory]
        [InlineData(0x42)]
        [InlineData(0xBE)]
        public void BlackKeysToggleOnlyWhenEnabled(int vKey)
        {
            // With black keys enabled these keys give BlackToggle; with them disabled and blocking
            // on they become IgnoredControl.
            Assert.Equal(ClickerAction.BlackToggle, ClickerKeyMap.MapKeyboardVKey(vKey, false, true));
            Assert.Equal(ClickerAction.IgnoredControl, ClickerKeyMap.MapKeyboardVKey(vKey, true, false));
        }
    }

    public sealed class StageZOrderTests
    {
        /// <summary>
        /// The pin rectangle is offset and sized unlike any fresh window here, so matching bounds
        /// can only come from enforcement.
        /// </summary>
        private static readonly Rectangle Pin = new Rectangle(100, 50, 800, 600);

        [Fact]
        public void EnforceLayersShowBetweenBackdropAndHud()
        {
            IntPtr show = Win32Windows.Create("screenClass-test", 0, 0, 10, 10);
            IntPtr backdrop = Win32Windows.Create("backdrop", 0, 0, 1920, 1080);
            IntPtr hud = Win32Windows.Create("hud", 0, 0, 300, 100);
            try
            {
                // Made last, the backdrop and HUD stand over the show.
                Assert.True(SystemGuard.NeedsStageZOrderRepair(show, Pin, true, backdrop, hud));
                var before = SystemGuard.InspectStageZOrder(show, Pin, true, backdrop, hud);
                Assert.False((bool)before["pptAboveBackdrop"]);
                Assert.False((bool)before["boundsMatchPin"]);

                // Enforcement returns the same diagnostics as InspectStageZOrder, now with the
                // show above the backdrop, the HUD above the show, the show topmost and its bounds
                // moved to Pin.
                var diag = SystemGuard.EnforceStageZOrder(show, Pin, true, backdrop, hud);
                Assert.True((bool)diag["pptAboveBackdrop"]);
                Assert.True((bool)diag["hudAboveShow"]);
                Assert.True((bool)diag["showTopmost"]);
                Assert.True((bool)diag["boundsMatchPin"]);
                Assert.False(SystemGuard.NeedsStageZOrderRepair(show, Pin, true, backdrop, hud));
                // The same stage pinned without topmost drifts.
                Assert.True(SystemGuard.NeedsStageZOrderRepair(show, Pin, false, backdrop, hud));
                // Enforcing without topmost removes the topmost state again, and the bounds stay
                // on Pin.
                Assert.False((bool)SystemGuard.EnforceStageZOrder(show, Pin, false, backdrop, hud)["showTopmost"]);
                Rectangle bounds;
                Assert.True(SystemGuard.TryGetWindowBounds(show, out bounds));
                Assert.Equal(Pin, bounds);
            }
            finally
            {
                Win32Windows.DestroyWindow(show);
                Win32Windows.DestroyWindow(backdrop);
                Win32Windows.DestroyWindow(hud);
            }
        }

        [Fact]
        public void AbsentWindowsNeedNoRepairAndDeadHandlesAreSkipped()
        {
            IntPtr show = Win32Windows.Create("screenClass-test2", 0, 0, 10, 10);
            IntPtr hud = Win32Windows.Create("hud2", 0, 0, 10, 10);
            Win32Windows.DestroyWindow(hud);
            try
            {
                // A zero backdrop and a destroyed HUD are skipped, and their relations are
                // reported as holding, so no repair is needed.
                var diag = SystemGuard.EnforceStageZOrder(show, Pin, false, IntPtr.Zero, hud);
                Assert.False((bool)diag["hudAlive"]);
                Assert.True((bool)diag["pptAboveBackdrop"]);
                Assert.True((bool)diag["hudAboveShow"]);
                Assert.False(SystemGuard.NeedsStageZOrderRepair(show, Pin, false, IntPtr.Zero, hud));
            }
            finally
            {
                Win32Windows.DestroyWindow(show);
            }
            // Once the show window is destroyed, the check still answers false instead of failing
            // on the dead handle.
            Assert.False(SystemGuard.NeedsStageZOrderRepair(show, Pin, true, IntPtr.Zero, IntPtr.Zero));
            Assert.False(SystemGuard.IsWindow(show));
        }
    }
}
