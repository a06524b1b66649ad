/*
 * Drives Microsoft PowerPoint through late-bound COM for a presentation agent, and this part holds
 * the shared state, startup probing and fast file checks. Preflight reports what the machine can
 * do. When the COM type resolves, Preflight calls EnsureApp, which reuses or creates the one
 * cached application object in _pptApp and applies silent-alert and macro-disabling settings. The
 * showing state lives in two fields that are written together, and IsShowWindowForeground compares
 * the cached show window handle with the foreground window. Static helpers read raw file bytes to
 * detect encryption and to find UTF-16LE, ASCII or MP4 codec tokens, without opening the file in
 * PowerPoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        private dynamic _pptApp;
        private dynamic _currentPres;
        private dynamic _showWindow;
        private object _preloadedPres;
        private string _preloadedPath;
        private string _activeFilePath;
        private string _lastAspectRatio = "16:9";
        private int _totalSlides;
        private int _lastVisibleSlideIndex;
        private int _lastReportedSlide = 0;
        private int _lastReportedSlideIndex = 0;
        private int _lastReportedClick;
        /// <summary>
        /// Integer mirror of _isShowing, written here only through Interlocked.Exchange so that a
        /// clear can learn the previous value in one atomic step.
        /// </summary>
        private int _isShowingFlag; // 使用 Interlocked 读写的冗余原子标志，防止与 volatile 交叉失效
        private volatile bool _isShowing;
        /// <summary>
        /// Result of the last liveness probe, refreshed by IsPowerPointAlive and EnsureApp and
        /// exposed through CachedPptAlive, so callers can read it without a COM round trip.
        /// </summary>
        private volatile bool _pptAliveCached;

        // 放映状态原子化读写
        private void SetShowingState(bool showing)
        {
            // The flag and the volatile bool must be set together, or IsShowing and
            // ClearShowingStateAtomic would disagree.
            Interlocked.Exchange(ref _isShowingFlag, showing ? 1 : 0);
            _isShowing = showing;
        }

        private bool ClearShowingStateAtomic()
        {
            // Exchange returns the prior value, so of several concurrent clears after one set,
            // only one returns true.
            bool wasShowing = (Interlocked.Exchange(ref _isShowingFlag, 0) == 1);
            _isShowing = false;
            return wasShowing;
        }

        // 原子对齐全局前台焦点与上次附着的目标放映窗口句柄，避免被拆解窗体的误判
        public bool IsShowWindowForeground()
        {
            if (!_isShowing) return false;

            IntPtr targetHwnd = _activeShowHwnd;
            // 如果上次记录的句柄已失效或销毁，强制动态重查现行 HWND
            if (targetHwnd == IntPtr.Zero || !SystemGuard.IsWindow(targetHwnd))
            {
                targetHwnd = ResolveShowHwnd(_showWindow);
                // Only a non-zero result is cached, so after a failed lookup the stale handle
                // stays and the next call looks up again.
                if (targetHwnd != IntPtr.Zero)
                {
                    _activeShowHwnd = targetHwnd;
                }
            }

            if (targetHwnd == IntPtr.Zero) return false;
            // Exact handle equality is required, so any other foreground window, including another
            // PowerPoint window, gives false.
            return SystemGuard.GetForegroundWindow() == targetHwnd;
        }

        // COM 调用前判空/实活探活，规避 NRE 与 RCW 悬空指针
        public bool IsPowerPointAlive
        {
            get
            {
                if (_pptApp == null) { _pptAliveCached = false; return false; }
                try
                {
                    // 轻量级探活速查，若进程被强杀，此处必定会抛出 COMException 导致状态失活
                    string version = Convert.ToString(_pptApp.Version);
                    bool alive = !string.IsNullOrEmpty(version);
                    _pptAliveCached = alive;
                    return alive;
                }
                catch
                {
                    _pptAliveCached = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Window handle of the running slide show, kept between calls and refreshed lazily by
        /// IsShowWindowForeground.
        /// </summary>
        private IntPtr _activeShowHwnd = IntPtr.Zero;
        private Rectangle _activePinBounds = Rectangle.Empty;
        private IntPtr _backdropHwnd = IntPtr.Zero;
        private IntPtr _hudHwnd = IntPtr.Zero;

        private const int MsoTrue = -1;
        private const int MsoFalse = 0;
        private const int PpAlertsNone = 1;
        private const int MsoAutomationSecurityForceDisable = 3;
        private const int PpShowTypeSpeaker = 1;
        private const int PpSaveAsOpenXMLPresentation = 24;
        private const int PpSaveAsPDF = 32;
        private const int PpSlideShowDone = 5;
        private const int MsoMedia = 16;

        /// <summary>
        /// HRESULTs for a busy or vanished COM server, stored as signed ints so they compare
        /// directly with COMException.ErrorCode.
        /// </summary>
        private const int HR_RPC_E_CALL_REJECTED = unchecked((int)0x80010001);
        private const int HR_RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
        private const int HR_RPC_E_DISCONNECTED = unchecked((int)0x80010108);
        private const int HR_RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);

        /// <summary>
        /// CLSIDFromProgID and GetActiveObject together let TryGetActiveComObject attach to an
        /// already running registered instance instead of starting a new one.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID(string lpszProgID, out Guid pclsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        // Compound File Binary (OLE2 / CFB) header magic
        private static readonly byte[] Ole2Magic = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };


        /// <summary>
        /// A Windows Forms timer raises OnPollTick on the thread that owns the message loop, not on
        /// a pool thread, and it is created here but not started.
        /// </summary>
        private readonly System.Windows.Forms.Timer _pollTimer;

        public bool IsShowing => _isShowing;
        public bool CachedPptAlive => _pptAliveCached;
        private bool _activePinTopmost = false;
        private int _killGeneration = 0;
        private int _consecutiveBusyTicks = 0;
        private long _lastBusyEventMs = 0;

        public PowerPointController()
        {
            _pollTimer = new System.Windows.Forms.Timer();
            _pollTimer.Interval = 150;
            _pollTimer.Tick += OnPollTick;
        }

        /// <summary>
        /// Builds a dictionary with the keys comAvailable, wpsDetected, officeVersion,
        /// powerPointProcessCount, acPowerConnected and screens, plus comError when startup failed
        /// or only WPS was found. On success the PowerPoint instance started by EnsureApp stays in
        /// _pptApp for later calls.
        /// </summary>
        public Dictionary<string, object> Preflight()
        {
            var info = new Dictionary<string, object>();
            var pptType = GetPowerPointType();
            bool comAvailable = (pptType != null);
            bool wpsDetected = SystemGuard.IsWpsPresentationInstalled();
            string officeVersion = SystemGuard.DetectOfficeVersionFromRegistry();

            if (comAvailable)
            {
                try
                {
                    // When SystemGuard.FindScreen picks a non-primary screen, PowerPoint's display
                    // monitor setting is pointed at that screen before the application starts.
                    var targetScreen = SystemGuard.FindScreen(null, true);
                    if (targetScreen != null && targetScreen.Primary == false)
                    {
                        SystemGuard.SetPowerPointDisplayMonitor(targetScreen.DeviceName);
                    }

                    // 安全探针：只读初始化静默 PPT 实例并探查版本，经 EnsureApp 完成 DisplayAlerts 与宏安全（ForceDisable）标准配置
                    EnsureApp();
                    // A live version read replaces the registry value, so officeVersion reports
                    // the instance that was actually started.
                    officeVersion = Convert.ToString(_pptApp.Version);
                }
                catch (Exception ex)
                {
                    // Any failure here, including the PPT_NOT_INSTALLED exception from EnsureApp,
                    // lowers the report instead of throwing, and the message is returned as
                    // comError.
                    comAvailable = false;
                    info["comError"] = ex.Message;
                }
            }
            else if (wpsDetected)
            {
                info["comError"] = "检测到本机安装了 WPS Office，但未检测到 Microsoft PowerPoint。COM 原生演播需要 Microsoft Office 2016/2019/2021/365；若现场仅能使用当前电脑，建议将课件导出为 PDF 并使用内置 PDF 引擎放映";
            }

            info["comAvailable"] = comAvailable;
            info["wpsDetected"] = wpsDetected;
            info["officeVersion"] = officeVersion ?? "";
            info["powerPointProcessCount"] = SystemGuard.CountPowerPointProcesses();
            info["acPowerConnected"] = SystemGuard.IsAcPowerConnected();
            info["screens"] = SystemGuard.GetScreensInfo();

            return info;
        }

        /// <summary>
        /// Returns null when the ProgID has no CLSID, when GetActiveObject returns a non-zero
        /// HRESULT, or when either call throws.
        /// </summary>
        private static object TryGetActiveComObject(string progId)
        {
            try
            {
                Guid clsid;
                if (CLSIDFromProgID(progId, out clsid) != 0)
                {
                    return null;
                }
                object obj;
                int hr = GetActiveObject(ref clsid, IntPtr.Zero, out obj);
                if (hr == 0)
                {
                    return obj;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Mono has no COM activation, so there the type comes from an assembly named PowerPoint
        /// on the probing path; null when neither is found.
        /// </summary>
        private static Type GetPowerPointType()
        {
            // A null type is treated by Preflight and EnsureApp as PowerPoint not being installed.
            try { return Type.GetTypeFromProgID("PowerPoint.Application"); }
            catch (NotImplementedException) { return Type.GetType("PowerPoint.Application, PowerPoint"); }
        }

        public void Dispose()
        {
            // The show is stopped first and the preloaded presentation closed next, and only then
            // is the application released, so no presentation object is touched after its owning
            // application is gone.
            StopShowInternal(null, false);
            CloseAndReleasePresentation(ref _preloadedPres);
            _preloadedPath = null;
            ReleaseComQuietly(ref _pptApp);
            _pollTimer.Dispose();
        }

        /// <summary>
        /// Leaves _pptApp usable or throws AgentCommandException with code PPT_NOT_INSTALLED. An
        /// existing object is kept if its Version can still be read; otherwise it is released and a
        /// fresh instance is created.
        /// </summary>
        private void EnsureApp()
        {
            if (_pptApp != null)
            {
                try
                {
                    var version = _pptApp.Version;
                    _pptAliveCached = true;
                    return;
                }
                catch
                {
                    _pptAliveCached = false;
                    ReleaseComQuietly(ref _pptApp);
                }
            }

            var pptType = GetPowerPointType();
            if (pptType == null)
            {
                _pptAliveCached = false;
                // When WPS is installed, only the message changes, pointing to a PDF export; the
                // error code stays the same.
                if (SystemGuard.IsWpsPresentationInstalled())
                {
                    throw new AgentCommandException("PPT_NOT_INSTALLED",
                        "本机仅检测到 WPS Office，未安装 Microsoft PowerPoint；请安装 MS Office 或将课件导出为 PDF 使用内置 PDF 引擎放映");
                }
                throw new AgentCommandException("PPT_NOT_INSTALLED", "未检测到已安装的 Microsoft PowerPoint");
            }

            _pptApp = Activator.CreateInstance(pptType);
            _pptAliveCached = true;

            // 重要：切断由于 AlertBeforeClose 引起的底层无限阻塞与无响应悬挂
            try
            {
                // Each setting has its own try, so a refusal of one neither skips the other nor
                // discards the new instance.
                _pptApp.DisplayAlerts = PpAlertsNone;
            }
            catch { }

            try
            {
                // 强制 PowerPoint 不得静默执行任何可能夹带病毒或宏的后台操作
                _pptApp.AutomationSecurity = MsoAutomationSecurityForceDisable;
            }
            catch { }


        }

        /// <summary>
        /// Reads the first 8 bytes to decide the container type, and for legacy extensions also a
        /// bounded head and tail. Throws if the file cannot be opened, and returns false for files
        /// under 8 bytes or with any other header.
        /// </summary>
        public static bool IsFileEncryptedFast(string filePath)
        {
            string ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();
            byte[] header = new byte[8];
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int n = fs.Read(header, 0, header.Length);
                if (n < 8) return false;

                bool isOle2 = true;
                for (int i = 0; i < 8; i++)
                {
                    if (header[i] != Ole2Magic[i])
                    {
                        isOle2 = false;
                        break;
                    }
                }

                if (isOle2)
                {
                    // The extension was lowered with ToLowerInvariant, so the match ignores case,
                    // and no stream contents are read for these types.
                    if (ext == ".pptx" || ext == ".ppsx" || ext == ".pptm")
                    {
                        // Standard levels – Modern Office encryption uses CFB with EncryptionInfo and EncryptedPackage streams
                        return true;
                    }
                    else if (ext == ".ppt" || ext == ".pps")
                    {
                        // Legacy .ppt 97-2003 encryption (RC4 CryptoAPI) uses UTF16-LE signatures:
                        //   "EncryptedSummary" or "Microsoft Enhanced Cryptographic Provider"
                        // Typically located near the end (DocumentSummaryInformation or EncryptedSummary stream)
                        fs.Position = 0;
                        // The head scan covers at most the first 512 KiB, and the loop repeats
                        // because a single Read may return fewer bytes than asked.
                        int headScan = (int)Math.Min(fs.Length, 524288);
                        byte[] headBuf = new byte[headScan];
                        int headRead = 0;
                        while (headRead < headScan)
                        {
                            int b = fs.Read(headBuf, headRead, headScan - headRead);
                            if (b <= 0) break;
                            headRead += b;
                        }
                        if (HasLegacyPptEncryptionSignature(headBuf, headRead)) return true;

                        if (fs.Length > headScan)
                        {
                            // The tail starts where the head stopped or later, so no byte is
                            // scanned twice. For example, a 600,000-byte file gives headScan
                            // 524,288 and tailScan min(75,712, 262,144) = 75,712, read from offset
                            // 524,288 to the end.
                            int tailScan = (int)Math.Min(fs.Length - headScan, 262144);
                            fs.Position = fs.Length - tailScan;
                            byte[] tailBuf = new byte[tailScan];
                            int tailRead = 0;
                            while (tailRead < tailScan)
                            {
                                int b = fs.Read(tailBuf, tailRead, tailScan - tailRead);
                                if (b <= 0) break;
                                tailRead += b;
                            }
                            if (HasLegacyPptEncryptionSignature(tailBuf, tailRead)) return true;
                        }
                    }
                }
            }
            return false;
        }

        private static bool HasLegacyPptEncryptionSignature(byte[] buf, int length)
        {
            // Buffers under 32 bytes are rejected before any token search.
            if (buf == null || length < 32) return false;
            return ContainsUtf16LeToken(buf, length, "EncryptedSummary")
                || ContainsUtf16LeToken(buf, length, "Microsoft Enhanced Cryptographic Provider")
                || ContainsUtf16LeToken(buf, length, "Microsoft Strong Cryptographic Provider")
                || ContainsUtf16LeToken(buf, length, "Microsoft Base Cryptographic Provider")
                || ContainsUtf16LeToken(buf, length, "Microsoft AES Cryptographic Provider")
                || ContainsUtf16LeToken(buf, length, "Microsoft Enhanced RSA and AES Cryptographic Provider");
        }

        private static bool ContainsUtf16LeToken(byte[] buf, int length, string token)
        {
            // Each char takes two bytes, low byte first, so "Ab" must appear as 41 00 62 00, and a
            // match may begin at any offset, odd or even.
            int tokenBytes = token.Length * 2;
            if (buf == null || length < tokenBytes) return false;
            // limit is the last start index where the whole token still fits, which keeps buf[i +
            // k * 2 + 1] below length.
            int limit = length - tokenBytes;
            for (int i = 0; i <= limit; i++)
            {
                bool matched = true;
                for (int k = 0; k < token.Length; k++)
                {
                    char c = token[k];
                    // UTF-16LE encodeing in OLE CFB streams is the raw UTF-16LE without any padding
                    if (buf[i + k * 2] != (byte)(c & 0xFFU) || buf[i + k * 2 + 1] != (byte)((c >> 8) & 0xFF))
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched) return true;
            }
            return false;
        }

        /// <summary>
        /// Each char is cast to one byte, so only characters below 256 can match as written, and
        /// the search covers only buf[0..length).
        /// </summary>
        private static bool ContainsAsciiToken(byte[] buf, int length, string token)
        {
            if (buf == null || length < token.Length) return false;
            int limit = length - token.Length;
            for (int i = 0; i <= limit; i++)
            {
                bool matched = true;
                for (int k = 0; k < token.Length; k++)
                {
                    if (buf[i + k] != (byte)token[k])
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched) return true;
            }
            return false;
        }

        /// <summary>
        /// The flags are only ever set to true, never cleared, so the caller initialises them and
        /// can call this over several chunks to accumulate results. Any four-byte match counts,
        /// with no parsing of the MP4 structure.
        /// </summary>
        private static void ScanMp4CodecTokens(byte[] buf, int length, ref bool isHevc, ref bool isProRes, ref bool isAv1, ref bool isVp9)
        {
            if (buf == null || length < 4) return;
            // Stopping four bytes before the end keeps buf[i + 3] in range, so a token split
            // across two separate buffers is not found.
            int limit = length - 4;
            for (int i = 0; i <= limit; i++)
            {
                byte b0 = buf[i];
                if (b0 == (byte)'h') // HEVC / H.265
                {
                    byte b1 = buf[i + 1]; byte b2 = buf[i + 2]; byte b3 = buf[i + 3];
                    if ((b1 == (byte)'v' && b2 == (byte)'c' && b3 == (byte)'1') ||
                        (b1 == (byte)'e' && b2 == (byte)'v' && b3 == (byte)'1'))
                    {
                        isHevc = true;
                    }
                }
                else if (b0 == (byte)'d') // dvh1 / dvhe (Dolby Vision)
                {
                    byte b1 = buf[i + 1]; byte b2 = buf[i + 2]; byte b3 = buf[i + 3];
                    if (b1 == (byte)'v' && b2 == (byte)'h' && (b3 == (byte)'1' || b3 == (byte)'e'))
                    {
                        isHevc = true;
                    }
                }
                else if (b0 == (byte)'a') // av01 or apcn/apch/apcs/apco/ap4h
                {
                    byte b1 = buf[i + 1]; byte b2 = buf[i + 2]; byte b3 = buf[i + 3];
                    if (b1 == (byte)'v' && b2 == (byte)'0' && b3 == (byte)'1')
                    {
                        isAv1 = true;
                    }
                    else if (b1 == (byte)'p')
                    {
                        if ((b2 == (byte)'c' && (b3 == (byte)'n' || b3 == (byte)'h' || b3 == (byte)'s' || b3 == (byte)'o')) ||
                            (b2 == (byte)'4' && b3 == (byte)'h'))
                        {
                            isProRes = true;
                        }
                    }
                }
                else if (b0 == (byte)'v') // vp09
                {
                    byte b1 = buf[i + 1]; byte b2 = buf[i + 2]; byte b3 = buf[i + 3];
                    if (b1 == (byte)'p' && b2 == (byte)'0' && b3 == (byte)'9')
                    {
                        isVp9 = true;
                    }
                }
            }
        }
    }
}
