using System;
using System.Runtime.InteropServices;

namespace PptWinAgent
{
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleMessageFilter
    {
        [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

    public sealed class OleMessageFilter : IOleMessageFilter
    {
        // SERVERCALL values
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;

        // PENDINGMSG values
        private const int PENDINGMSG_WAITDEFPROCESS = 2;

        private const int RETRY_INTERVAL_MS = 100;
        private const int GIVE_UP_AFTER_MS = 10_000;

        private static IOleMessageFilter _oldFilter;

        // When true, RetryRejectedCall immediately returns -1 (cancel) instead of
        // retrying, so rejected calls fail at once during a shutdown sequence.
        private static volatile bool _fastFailMode;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(
            IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        // Set before initiating an intentional PowerPoint shutdown so that
        // RetryRejectedCall cancels immediately instead of waiting 10 seconds.
        public static bool FastFailMode
        {
            get { return _fastFailMode; }
            set { _fastFailMode = value; }
        }

        public static void Register()
        {
            var filter = new OleMessageFilter();
            // Registration applies only to the calling thread, which must be STA; the previous
            // filter is kept so Revoke can restore it.
            CoRegisterMessageFilter(filter, out _oldFilter);
        }

        public static void Revoke()
        {
            // Cleared so a later Register does not start in fast-fail mode.
            _fastFailMode = false;
            IOleMessageFilter old;
            CoRegisterMessageFilter(_oldFilter, out old);
            _oldFilter = null;
        }

        public int HandleInComingCall(
            int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return SERVERCALL_ISHANDLED;
        }

        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // SERVERCALL_RETRYLATER: the server is busy, keep retrying for a while.
            // Any other rejection is cancelled.
            if (_fastFailMode)
                return -1;

            if (dwRejectType == SERVERCALL_RETRYLATER)
            {
                // dwTickCount is milliseconds since the call was first made, so retrying stops
                // once about ten seconds have passed.
                if (dwTickCount >= GIVE_UP_AFTER_MS)
                    return -1;
                // A return of 100 or more asks COM to wait that many milliseconds and retry,
                // giving roughly 100 attempts.
                return RETRY_INTERVAL_MS;
            }

            // Cancel immediately — do not spin for 10 seconds.
            return -1;
        }

        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return PENDINGMSG_WAITDEFPROCESS;
        }
    }
}
