/*
 * Maps keyboard and media virtual-key codes to slide actions, and writes the agent's output as one
 * JSON object per line on standard output, with timestamped diagnostic text on standard error.
 * Each outgoing line is a packet holding a version, an optional correlation id, the event name, an
 * epoch-millisecond timestamp and a payload, and the ACK and ERROR helpers build on that same
 * writer. Incoming JSON is parsed into string-keyed dictionaries, and the typed getters read them
 * leniently, returning a default instead of throwing. Two plain holder classes carry hardware
 * identity and license outcome fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace PptWinAgent
{
    public enum ClickerAction { None, Next, Prev, BlackToggle, IgnoredControl }

    public static class ClickerKeyMap
    {
        private const int VK_PRIOR = 0x21; // PageUp
        private const int VK_NEXT = 0x22; // PageDown
        private const int VK_LEFT = 0x25;
        private const int VK_UP = 0x26;
        private const int VK_RIGHT = 0x27;
        private const int VK_DOWN = 0x28;
        private const int VK_SPACE = 0x20;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_F5 = 0x74;
        private const int VK_B = 0x42;
        private const int VK_OEM_PERIOD = 0xBE;
        private const int VK_MEDIA_NEXT_TRACK = 0xB0;
        private const int VK_MEDIA_PREV_TRACK = 0xB1;

        /// <summary>
        /// Next covers Right, Down, Space, PageDown and media-next, and Prev covers Left, Up,
        /// PageUp and media-prev. Period and B toggle black only when enableBlackKey is set;
        /// otherwise they return IgnoredControl, not None, which keeps them apart from unrelated
        /// keys.
        /// </summary>
        public static ClickerAction MapKeyboardVKey(int vKey, bool blockEsc, bool enableBlackKey)
        {
            switch (vKey)
            {
                case VK_RIGHT:
                case VK_DOWN:
                case VK_SPACE:
                case VK_NEXT:
                case VK_MEDIA_NEXT_TRACK:
                    return ClickerAction.Next;

                case VK_LEFT:
                case VK_UP:
                case VK_PRIOR:
                case VK_MEDIA_PREV_TRACK:
                    return ClickerAction.Prev;

                case VK_OEM_PERIOD:
                    return enableBlackKey ? ClickerAction.BlackToggle : ClickerAction.IgnoredControl;

                case VK_B:
                    return enableBlackKey ? ClickerAction.BlackToggle : ClickerAction.IgnoredControl;

                // With blockEsc set, Escape and F5 become IgnoredControl; without it they map to
                // None, like any unlisted key.
                case VK_ESCAPE:
                case VK_F5:
                    return blockEsc ? ClickerAction.IgnoredControl : ClickerAction.None;

                default:
                    return ClickerAction.None;
            }
        }
    }

    public static class JsonCodec
    {
        private static readonly object StdoutLock = new object();
        private static readonly object StderrLock = new object();

        /// <summary>
        /// A new serializer is built on every call, so no instance is shared between threads. The
        /// length limit is raised to int.MaxValue so large payloads are not rejected by the default
        /// limit.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            ser.RecursionLimit = 100;
            return ser;
        }

        public static string Serialize(object obj)
        {
            return CreateSerializer().Serialize(obj);
        }

        public static Dictionary<string, object> DeserializeObject(string json)
        {
            // Null, empty or whitespace-only input returns null rather than throwing; malformed
            // JSON still throws from Deserialize.
            if (string.IsNullOrWhiteSpace(json)) return null;
            return CreateSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        public static long NowMs()
        {
            // Gives milliseconds since the Unix epoch in UTC, with the fraction dropped by the
            // cast; for example, 1.5 s after the epoch gives 1500.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static void WriteEvent(string eventName, object payload, string correlationId = null)
        {
            var packet = new Dictionary<string, object>();
            packet["v"] = 1;
            if (!string.IsNullOrEmpty(correlationId)) packet["id"] = correlationId;
            packet["event"] = eventName;
            packet["ts"] = NowMs();
            // A null payload becomes an empty object, so every packet carries a payload field.
            packet["payload"] = payload ?? new Dictionary<string, object>();

            var json = Serialize(packet);
            // Serialization happens outside the lock. The lock stops lines from concurrent writers
            // from interleaving, and the flush sends each line out at once.
            lock (StdoutLock)
            {
                Console.Out.WriteLine(json);
                Console.Out.Flush();
            }
        }

        public static void WriteAck(string correlationId, bool ok, string errorCode, string errorMessage)
        {
            var payload = new Dictionary<string, object>();
            payload["ok"] = ok;
            // Error details are added only on failure, so a successful ack carries just ok=true. A
            // missing code or message is replaced by a placeholder.
            if (!ok)
            {
                var err = new Dictionary<string, object>();
                err["code"] = errorCode ?? "ERROR";
                err["message"] = errorMessage ?? "Unknown error";
                payload["error"] = err;
            }
            WriteEvent("ACK", payload, correlationId);
        }

        public static void WriteError(string cmd, string code, string message, string detail, string correlationId)
        {
            var payload = new Dictionary<string, object>();
            payload["cmd"] = cmd ?? "";
            payload["code"] = code ?? "ERROR";
            payload["message"] = message ?? "";
            payload["detail"] = detail ?? "";
            WriteEvent("ERROR", payload, correlationId);
        }

        public static void Log(string message)
        {
            lock (StderrLock)
            {
                // Uses local time formatted with the invariant culture, for example
                // "[14:03:07.042] message". It takes a separate lock from stdout, so logging does
                // not hold up event output.
                Console.Error.WriteLine($"[{DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}] {message}");
                Console.Error.Flush();
            }
        }

        public static string GetString(Dictionary<string, object> dict, string key, string fallback)
        {
            // A null dictionary, a missing key or a null value all return the fallback; any other
            // value is converted to text with the invariant culture.
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            return Convert.ToString(dict[key], CultureInfo.InvariantCulture);
        }

        public static int GetInt(Dictionary<string, object> dict, string key, int fallback)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            // Conversion failures, such as a non-numeric string or a value outside int range, are
            // caught and return the fallback. Convert.ToInt32 rounds fractions to even, so 2.5
            // becomes 2 and 3.5 becomes 4.
            try { return Convert.ToInt32(dict[key], CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static double GetDouble(Dictionary<string, object> dict, string key, double fallback)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            try { return Convert.ToDouble(dict[key], CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static bool GetBool(Dictionary<string, object> dict, string key, bool fallback)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            // Accepts real booleans and strings such as "true" or "False". A nonzero number
            // converts to true, and a string like "1" throws, so it returns the fallback.
            try { return Convert.ToBoolean(dict[key], CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        public static Dictionary<string, object> GetDict(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return new Dictionary<string, object>();
            // A value that is present but is not a nested object, such as a list or a string, also
            // gives a new empty dictionary, so callers never receive null.
            var d = dict[key] as Dictionary<string, object>;
            return d ?? new Dictionary<string, object>();
        }
    }

    public sealed class HardwareIdentity
    {
        public string MachineHash;
        public List<string> Components;
        public string Nonce;
        public string DeviceName;
        public string OsVersion;
    }

    public sealed class LicenseApplyResult
    {
        public bool Authorized;
        public string Reason;
        public long LicenseId;
        public long ExpireAtMs;
        public long OfflineGraceUntilMs;
        /// <summary>
        /// Features starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<string> Features = new List<string>();
    }
}
