using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PptWinAgent
{
    public sealed class LicenseGuard
    {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        private readonly object _sync = new object();
        private readonly HashSet<string> _demoSha256Whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private HardwareIdentity _cachedHw;
        private bool _authorized = false;
        private long _licenseId = 0;
        private long _issuedAtMs = 0;
        private long _expireAtMs = 0;
        private long _offlineGraceUntilMs = 0;
        private long _lastTrustedServerMs = 0;
        private long _lastLocalWallMs = 0;
        private ulong _lastTickMs = 0;
        private string _lastNonce = "";
        private List<string> _features = new List<string>();
        private HashSet<string> _normalizedFeatures = new HashSet<string>(StringComparer.Ordinal);
        private bool _showProtected = false;
        private bool _showGraceActive = false;
        private string _showGraceReason = "";
        private string _graceTicketGenKey = "";
        private long _firstGraceActivatedAtMs = 0;
        private ulong _firstGraceActivatedTickMs = 0;
        private long _latchedHardDeadlineMs = 0;

        private const byte KeyMask = 90;
        private static readonly Dictionary<string, byte[]> BuiltinMaskedKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            { "k1", XorBytes(Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIy/Vh86Re5gdSVXUQKzMzoutQp5L7YTXfH20LXiiwPCvTGa+OmCtiRZTyG49x4oMarrRqzc0ptOxHfINcGpzRw=="), KeyMask) },
            { "k2", XorBytes(Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMiZnB5/rPp+GiIb0LmDHe/ECqsJVZvlBnMUqEX0CIRB8ItZBz/hg1u4qq1wIiMmo/SzCbPTmG5v5Pa3IpVsF3w=="), KeyMask) }
        };

        private const long ClockRollbackGraceMs = 10L * 60L * 1000L;
        private const long MonotonicRollbackToleranceMs = 5L * 60L * 1000L;
        private const long MaxShowGraceMs = 4L * 60L * 60L * 1000L;

        public LicenseGuard()
        {
            IndexBuiltinDemoFiles();
        }

        private void IndexBuiltinDemoFiles()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string demoDir = Path.GetFullPath(Path.Combine(baseDir, "..", "demo"));
                string[] demoSubDirs = new string[]
                {
                    Path.GetFullPath(Path.Combine(baseDir, "..", "demo", "women-health-12")),
                    demoDir
                };

                foreach (string dir in demoSubDirs)
                {
                    if (!Directory.Exists(dir)) continue;
                    string[] files = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                    foreach (string f in files)
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext != ".pptx" && ext != ".ppt" && ext != ".ppsx" && ext != ".pdf") continue;
                        string sha = ComputeFileSha256(f);
                        if (!string.IsNullOrEmpty(sha))
                        {
                            _demoSha256Whitelist.Add(sha);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                JsonCodec.Log("LicenseGuard demo indexing warning: " + ex.Message);
            }
        }

        public HardwareIdentity GetHardwareIdentity(bool refreshNonce)
        {
            lock (_sync)
            {
                if (_cachedHw == null)
                {
                    List<string> comps = CollectFourHardwareComponents();
                    string combined = "melvefen-stage-machine-v52:" + string.Join("|", comps.ToArray());
                    string fingerprint = Sha256Hex(combined);

                    _cachedHw = new HardwareIdentity
                    {
                        MachineHash = fingerprint,
                        Components = comps,
                        DeviceName = Environment.MachineName ?? "WINDOWS-PC",
                        OsVersion = Environment.OSVersion.VersionString ?? "Windows"
                    };
                }

                if (refreshNonce || string.IsNullOrEmpty(_lastNonce))
                {
                    _lastNonce = GenerateRandomHex(16);
                }

                return new HardwareIdentity
                {
                    MachineHash = _cachedHw.MachineHash,
                    Components = new List<string>(_cachedHw.Components),
                    Nonce = _lastNonce,
                    DeviceName = _cachedHw.DeviceName,
                    OsVersion = _cachedHw.OsVersion
                };
            }
        }

        public LicenseApplyResult ApplyLicense(string signedLicense, string expectedNonce)
        {
            lock (_sync)
            {
                if (string.IsNullOrWhiteSpace(signedLicense))
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "CLEARED" };
                }

                string[] parts = signedLicense.Trim().Split(new[] { '.' });
                if (parts.Length != 2)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "INVALID_FORMAT" };
                }

                byte[] payloadBytes;
                byte[] signature;
                try
                {
                    payloadBytes = Base64UrlDecode(parts[0]);
                    signature = Base64UrlDecode(parts[1]);
                }
                catch
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "INVALID_BASE64" };
                }

                if (signature.Length != 64)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "INVALID_SIGNATURE_LENGTH" };
                }

                string payloadStr = Encoding.UTF8.GetString(payloadBytes);
                Dictionary<string, object> payload = JsonCodec.DeserializeObject(payloadStr);
                if (payload == null)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "INVALID_PAYLOAD" };
                }

                string kid = JsonCodec.GetString(payload, "kid", "k1");
                byte[] publicKeySpki = ResolvePublicKeySpki(kid);
                if (publicKeySpki == null)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "UNKNOWN_KEY_ID" };
                }

                if (!VerifyEcdsaP256P1363(publicKeySpki, payloadBytes, signature))
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "SIGNATURE_INVALID" };
                }

                if (!string.IsNullOrEmpty(expectedNonce))
                {
                    string payloadNonce = JsonCodec.GetString(payload, "nonce", "");
                    if (!string.Equals(payloadNonce, expectedNonce, StringComparison.Ordinal))
                    {
                        ClearAuthorizationLocked();
                        return new LicenseApplyResult { Authorized = false, Reason = "NONCE_MISMATCH" };
                    }
                }

                HardwareIdentity localHw = GetHardwareIdentity(false);
                List<string> lockedComps = ExtractStringList(payload, "machineComponents");
                if (!MatchesHardwareFuzzy(lockedComps, localHw.Components))
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "HARDWARE_MISMATCH" };
                }

                long now = JsonCodec.NowMs();
                ulong tick = GetTickCount64();
                long issuedAtMs = GetLong(payload, "issuedAtMs", 0);
                long expireAtMs = GetLong(payload, "expireAtMs", 0);
                long graceUntil = GetLong(payload, "offlineGraceUntilMs", expireAtMs);

                if (issuedAtMs > 0 && now + ClockRollbackGraceMs < issuedAtMs)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "CLOCK_ROLLBACK" };
                }

                if (_lastTrustedServerMs > 0L && now + ClockRollbackGraceMs < _lastTrustedServerMs)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "CLOCK_ROLLBACK" };
                }

                if (_lastTickMs > 0 && tick >= _lastTickMs && (now + MonotonicRollbackToleranceMs) < _lastLocalWallMs)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "CLOCK_ROLLBACK" };
                }

                if (expireAtMs > 0 && now > expireAtMs)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "LICENSE_EXPIRED" };
                }

                if (graceUntil > 0 && now > graceUntil)
                {
                    ClearAuthorizationLocked();
                    return new LicenseApplyResult { Authorized = false, Reason = "OFFLINE_GRACE_EXPIRED" };
                }

                long licenseId = GetLong(payload, "licenseId", 0L);
                long newHard = ComputeHardDeadlineMs(expireAtMs, graceUntil);
                if (_firstGraceActivatedAtMs > 0L && newHard > _latchedHardDeadlineMs)
                {
                    _graceTicketGenKey = "";
                    _firstGraceActivatedAtMs = 0L;
                    _firstGraceActivatedTickMs = 0;
                    _latchedHardDeadlineMs = 0L;
                    _showGraceActive = false;
                    _showGraceReason = "";
                }

                _authorized = true;
                _licenseId = licenseId;
                _issuedAtMs = issuedAtMs;
                _expireAtMs = expireAtMs;
                _offlineGraceUntilMs = graceUntil;
                _features = ExtractStringList(payload, "features");
                _normalizedFeatures = NormalizeFeatures(_features);
                if (issuedAtMs > _lastTrustedServerMs)
                {
                    _lastTrustedServerMs = issuedAtMs;
                }
                _lastLocalWallMs = now;
                _lastTickMs = tick;

                return new LicenseApplyResult
                {
                    Authorized = true,
                    Reason = "OK",
                    LicenseId = _licenseId,
                    ExpireAtMs = _expireAtMs,
                    OfflineGraceUntilMs = _offlineGraceUntilMs,
                    Features = new List<string>(_features)
                };
            }
        }

        public bool SetShowProtected(bool active)
        {
            lock (_sync)
            {
                if (active)
                {
                    if (_authorized)
                    {
                        long now = JsonCodec.NowMs();
                        long hard = ComputeHardDeadlineMs(_expireAtMs, _offlineGraceUntilMs);
                        string ticketKey = BuildTicketGenKey(_licenseId, _issuedAtMs, hard);
                        bool graceBound = _firstGraceActivatedAtMs > 0L
                                          && string.Equals(_graceTicketGenKey, ticketKey, StringComparison.Ordinal);
                        if (hard > 0L && now > hard && !graceBound)
                        {
                            ClearAuthorizationLocked();
                            _showProtected = false;
                            return false;
                        }
                    }
                    _showProtected = true;
                    return IsAuthorizedNowLocked();
                }

                _showProtected = false;
                if (_showGraceActive)
                {
                    string graceReason = _showGraceReason;
                    _showGraceActive = false;
                    _showGraceReason = "";

                    long now = JsonCodec.NowMs();
                    long hard = ComputeHardDeadlineMs(_expireAtMs, _offlineGraceUntilMs);
                    bool shouldTerminate =
                        (hard > 0 && now > hard)
                        || string.Equals(graceReason, "PENDING_REVOKE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(graceReason, "CLOCK_ROLLBACK", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(graceReason, "OFFLINE_GRACE_EXPIRED", StringComparison.OrdinalIgnoreCase);
                    if (shouldTerminate)
                    {
                        ClearAuthorizationLocked();
                    }
                }
                return _authorized;
            }
        }

        public bool SetShowGrace(bool active, string reason)
        {
            lock (_sync)
            {
                if (!active)
                {
                    _showGraceActive = false;
                    _showGraceReason = "";
                    return false;
                }
                if (!_authorized) return false;

                long now = JsonCodec.NowMs();
                ulong nowTick = GetTickCount64();
                long hard = ComputeHardDeadlineMs(_expireAtMs, _offlineGraceUntilMs);
                string ticketKey = BuildTicketGenKey(_licenseId, _issuedAtMs, hard);
                bool ticketAlreadyGraced = _firstGraceActivatedAtMs > 0L && string.Equals(_graceTicketGenKey, ticketKey, StringComparison.Ordinal);

                if (hard > 0L && now > hard && !ticketAlreadyGraced)
                {
                    ClearAuthorizationLocked();
                    return false;
                }

                if (!ticketAlreadyGraced)
                {
                    _graceTicketGenKey = ticketKey;
                    _firstGraceActivatedAtMs = now;
                    _firstGraceActivatedTickMs = nowTick;
                    _latchedHardDeadlineMs = hard;
                }

                if (!IsWithinShowGraceWindowLocked(now, nowTick, hard))
                {
                    ClearAuthorizationLocked();
                    return false;
                }

                _showGraceActive = true;
                _showGraceReason = string.IsNullOrWhiteSpace(reason) ? "PENDING_REVOKE" : reason.Trim();
                return true;
            }
        }

        public long GetGraceDeadlineMs()
        {
            lock (_sync)
            {
                if (!_showGraceActive || _firstGraceActivatedAtMs <= 0L) return 0L;
                long hard = ComputeHardDeadlineMs(_expireAtMs, _offlineGraceUntilMs);
                long absoluteFromFirst = _firstGraceActivatedAtMs + MaxShowGraceMs;
                if (hard > 0L)
                {
                    long withLicenseExtension = hard + MaxShowGraceMs;
                    return Math.Min(withLicenseExtension, absoluteFromFirst);
                }
                return absoluteFromFirst;
            }
        }

        public bool IsAuthorizedNow()
        {
            lock (_sync)
            {
                return IsAuthorizedNowLocked();
            }
        }

        private bool IsAuthorizedNowLocked()
        {
            if (!_authorized) return false;
            long now = JsonCodec.NowMs();
            ulong tick = GetTickCount64();
            long hard = ComputeHardDeadlineMs(_expireAtMs, _offlineGraceUntilMs);

            if (_lastTrustedServerMs > 0L && now + ClockRollbackGraceMs < _lastTrustedServerMs)
            {
                ClearAuthorizationLocked();
                return false;
            }
            if (_lastTickMs > 0 && tick >= _lastTickMs && (now + MonotonicRollbackToleranceMs) < _lastLocalWallMs)
            {
                ClearAuthorizationLocked();
                return false;
            }

            if (_showGraceActive)
            {
                if (!IsWithinShowGraceWindowLocked(now, tick, hard))
                {
                    ClearAuthorizationLocked();
                    return false;
                }
                _lastLocalWallMs = now;
                _lastTickMs = tick;
                return true;
            }

            if (hard > 0L && now > hard)
            {
                if (_showProtected)
                {
                    string ticketKey = BuildTicketGenKey(_licenseId, _issuedAtMs, hard);
                    bool ticketAlreadyGraced = _firstGraceActivatedAtMs > 0L
                                              && string.Equals(_graceTicketGenKey, ticketKey, StringComparison.Ordinal);
                    if (!ticketAlreadyGraced)
                    {
                        _graceTicketGenKey = ticketKey;
                        _firstGraceActivatedAtMs = now;
                        _firstGraceActivatedTickMs = tick;
                        _latchedHardDeadlineMs = hard;
                    }

                    if (IsWithinShowGraceWindowLocked(now, tick, hard))
                    {
                        _showGraceActive = true;
                        _showGraceReason = "DEADLINE_CROSSED_IN_SHOW";
                        _lastLocalWallMs = now;
                        _lastTickMs = tick;
                        return true;
                    }
                }
                ClearAuthorizationLocked();
                return false;
            }

            _lastLocalWallMs = now;
            _lastTickMs = tick;
            return true;
        }

        private bool IsWithinShowGraceWindowLocked(long nowMs, ulong nowTick, long hardDeadlineMs)
        {
            if (_firstGraceActivatedAtMs <= 0L) return false;
            if (nowTick < _firstGraceActivatedTickMs) return false;

            ulong elapsedTicks = nowTick - _firstGraceActivatedTickMs;
            if (elapsedTicks > (ulong)MaxShowGraceMs) return false;

            long absoluteFromFirst = _firstGraceActivatedAtMs + MaxShowGraceMs;
            if (hardDeadlineMs > 0L)
            {
                long withLicenseExtension = hardDeadlineMs + MaxShowGraceMs;
                if (withLicenseExtension < absoluteFromFirst) absoluteFromFirst = withLicenseExtension;
            }
            if (nowMs > absoluteFromFirst) return false;
            return true;
        }

        private static long ComputeHardDeadlineMs(long expireAtMs, long offlineGraceUntilMs)
        {
            if (expireAtMs > 0L && offlineGraceUntilMs > 0L)
            {
                return Math.Min(expireAtMs, offlineGraceUntilMs);
            }
            return Math.Max(expireAtMs, offlineGraceUntilMs);
        }

        private static string BuildTicketGenKey(long licenseId, long issuedAtMs, long hardDeadlineMs)
        {
            return licenseId.ToString(CultureInfo.InvariantCulture)
                   + ":"
                   + issuedAtMs.ToString(CultureInfo.InvariantCulture)
                   + ":"
                   + hardDeadlineMs.ToString(CultureInfo.InvariantCulture);
        }

        public bool HasFeature(string featureCode)
        {
            lock (_sync)
            {
                if (!IsAuthorizedNowLocked()) return false;
                string wanted = NormalizeFeatureCode(featureCode);
                if (string.IsNullOrEmpty(wanted)) return false;
                return _normalizedFeatures.Contains(wanted);
            }
        }

        public void AssertFeatureForCommand(string cmd, string featureCode)
        {
            AssertAuthorizedForCommand(cmd, null);
            if (!HasFeature(featureCode))
            {
                throw new AgentCommandException("LICENSE_REQUIRED", "当前授权未开通高阶能力 (" + featureCode + ")，已拦截原生指令 " + cmd);
            }
        }

        public void AssertAuthorizedForCommand(string cmd, string filePath)
        {
            if (IsAuthorizedNow()) return;
            if (!string.IsNullOrWhiteSpace(filePath) && IsWhitelistedDemoFile(filePath)) return;

            throw new AgentCommandException("LICENSE_REQUIRED", "未检测到有效播控授权（演示体验模式仅允许操作内置演示包），请先登录 Contoso 账号或输入授权密钥后再执行 " + cmd);
        }

        private static string NormalizeFeatureCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string f = raw.Trim().ToUpperInvariant();
            if (string.Equals(f, "PPT_CORE", StringComparison.Ordinal)) return "STAGE_CORE";
            if (string.Equals(f, "LIVE_PIP", StringComparison.Ordinal)) return "STAGE_LIVE_COMPOSITOR";
            return f;
        }

        private static HashSet<string> NormalizeFeatures(List<string> raw)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            if (raw == null) return set;
            for (int i = 0; i < raw.Count; i++)
            {
                string f = NormalizeFeatureCode(raw[i]);
                if (!string.IsNullOrEmpty(f)) set.Add(f);
            }
            return set;
        }

        private bool IsWhitelistedDemoFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
            if (_demoSha256Whitelist.Count == 0) IndexBuiltinDemoFiles();
            string sha = ComputeFileSha256(filePath);
            return !string.IsNullOrEmpty(sha) && _demoSha256Whitelist.Contains(sha);
        }

        private void ClearAuthorizationLocked()
        {
            _authorized = false;
            _licenseId = 0;
            _issuedAtMs = 0;
            _expireAtMs = 0;
            _offlineGraceUntilMs = 0;
            _features = new List<string>();
            _normalizedFeatures = new HashSet<string>(StringComparer.Ordinal);
            _showGraceActive = false;
            _showGraceReason = "";
        }

        private static byte[] ResolvePublicKeySpki(string kid)
        {
#if DEBUG
            string envKey = Environment.GetEnvironmentVariable("STAGE_LICENSE_DEV_PUBKEY_B64");
            if (!string.IsNullOrWhiteSpace(envKey))
            {
                try { return Convert.FromBase64String(envKey.Trim()); }
                catch { }
            }
#endif
            
            byte[] masked;
            if (BuiltinMaskedKeys.TryGetValue(kid ?? "k1", out masked))
            {
                return XorBytes(masked, KeyMask);
            }
            return null;
        }

        private static bool VerifyEcdsaP256P1363(byte[] spkiDer, byte[] payloadBytes, byte[] sig64)
        {
            if (spkiDer == null || spkiDer.Length < 65 || sig64 == null || sig64.Length != 64) return false;
            try
            {
                if (spkiDer[spkiDer.Length - 65] != 0x04) return false;
                byte[] blob = new byte[72];
                blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31;
                blob[4] = 0x20; blob[5] = 0x00; blob[6] = 0x00; blob[7] = 0x00;
                Buffer.BlockCopy(spkiDer, spkiDer.Length - 64, blob, 8, 64);

                using (CngKey ck = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(ck))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    return ecdsa.VerifyData(payloadBytes, sig64);
                }
            }
            catch (Exception ex)
            {
                JsonCodec.Log("ECDSA verify error: " + ex.Message);
                return false;
            }
        }

        private static bool MatchesHardwareFuzzy(List<string> saved, List<string> current)
        {
            if (saved == null || current == null || saved.Count == 0 || current.Count == 0) return false;
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string s in saved)
            {
                if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
            }
            int total = 0;
            int match = 0;
            foreach (string c in current)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                total++;
                if (set.Contains(c.Trim())) match++;
            }
            if (total <= 0) return false;
            int threshold = total >= 4 ? 3 : Math.Max(1, total - 1);
            return match >= threshold;
        }

        private static List<string> CollectFourHardwareComponents()
        {
            List<string> list = new List<string>(4);
            string mb = QueryWmiFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            if (IsInvalidPlaceholder(mb)) mb = "FALLBACK_MB_" + Environment.MachineName;

            string cpu = QueryWmiFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            if (IsInvalidPlaceholder(cpu)) cpu = "FALLBACK_CPU_" + Environment.ProcessorCount;

            string disk = QuerySystemDiskSerial();
            if (IsInvalidPlaceholder(disk)) disk = "FALLBACK_DISK_" + Environment.SystemDirectory;

            string guid = ReadMachineGuid();
            if (IsInvalidPlaceholder(guid)) guid = "FALLBACK_GUID_" + Environment.MachineName;

            list.Add("h_mb_" + Sha256Hex("melvefen-stage-v52:mb:" + NormalizeToken(mb)).Substring(0, 12));
            list.Add("h_cpu_" + Sha256Hex("melvefen-stage-v52:cpu:" + NormalizeToken(cpu)).Substring(0, 12));
            list.Add("h_disk_" + Sha256Hex("melvefen-stage-v52:disk:" + NormalizeToken(disk)).Substring(0, 12));
            list.Add("h_guid_" + Sha256Hex("melvefen-stage-v52:guid:" + NormalizeToken(guid)).Substring(0, 12));
            return list;
        }

        private static string QueryWmiFirst(string wql, string prop)
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(wql))
                using (System.Management.ManagementObjectCollection results = searcher.Get())
                {
                    foreach (System.Management.ManagementBaseObject mo in results)
                    {
                        using (mo)
                        {
                            object val = mo[prop];
                            if (val != null)
                            {
                                string s = Convert.ToString(val, CultureInfo.InvariantCulture).Trim();
                                if (!string.IsNullOrEmpty(s)) return s;
                            }
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        private static string QuerySystemDiskSerial()
        {
            string firstAny = "";
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT Index, SerialNumber FROM Win32_DiskDrive"))
                using (System.Management.ManagementObjectCollection results = searcher.Get())
                {
                    foreach (System.Management.ManagementBaseObject mo in results)
                    {
                        using (mo)
                        {
                            string sn = mo["SerialNumber"] == null ? "" : Convert.ToString(mo["SerialNumber"], CultureInfo.InvariantCulture).Trim();
                            if (string.IsNullOrEmpty(sn)) continue;
                            if (string.IsNullOrEmpty(firstAny)) firstAny = sn;

                            object idxObj = mo["Index"];
                            if (idxObj != null && Convert.ToInt32(idxObj, CultureInfo.InvariantCulture) == 0)
                            {
                                return sn;
                            }
                        }
                    }
                }
            }
            catch { }
            return firstAny;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey head = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey cryptRoot = head.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (cryptRoot != null)
                    {
                        object val = cryptRoot.GetValue("MachineGuid");
                        if (val != null) return Convert.ToString(val, CultureInfo.InvariantCulture).Trim();
                    }
                }
            }
            catch { }
            return "";
        }

        private static bool IsInvalidPlaceholder(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string norm = s.Replace("-", "").Replace(" ", "").ToUpperInvariant();
            if (norm.Length < 4) return true;
            if (norm == "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF" || norm == "00000000000000000000000000000000") return true;
            if (norm.Contains("TOBEFILLED") || norm.Contains("DEFAULTSTRING")) return true;
            return false;
        }

        private static string NormalizeToken(string s)
        {
            return (s ?? "").Trim().ToUpperInvariant();
        }

        private static string Sha256Hex(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static string ComputeFileSha256(string filePath)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(filePath))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        private static string GenerateRandomHex(int byteLen)
        {
            byte[] b = new byte[byteLen];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            StringBuilder sb = new StringBuilder(byteLen * 2);
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static byte[] Base64UrlDecode(string input)
        {
            string base64 = input.Replace('-', '+').Replace('_', '/');
            int mod = base64.Length % 4;
            if (mod > 0) base64 += new string('=', 4 - mod);
            return Convert.FromBase64String(base64);
        }

        private static byte[] XorBytes(byte[] src, byte mask)
        {
            byte[] o = new byte[src.Length];
            for (int i = 0; i < src.Length; i++) o[i] = (byte)(src[i] ^ mask);
            return o;
        }

        private static long GetLong(Dictionary<string, object> dict, string key, long fallback)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            try { return Convert.ToInt64(dict[key], CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        private static List<string> ExtractStringList(Dictionary<string, object> dict, string key)
        {
            List<string> list = new List<string>();
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return list;
            System.Collections.IEnumerable en = dict[key] as System.Collections.IEnumerable;
            if (en == null || dict[key] is string) return list;
            foreach (object o in en)
            {
                if (o != null) list.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
            }
            return list;
        }
    }
}
