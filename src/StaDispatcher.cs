/*
 * Queues actions onto the synchronization context captured at construction, installing a Windows
 * Forms context first if the constructing thread had none, and logs rather than rethrows any
 * exception an action raises.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PptWinAgent
{
    public sealed class StaDispatcher
    {
        private readonly SynchronizationContext _syncContext;

        public StaDispatcher()
        {
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            }
            _syncContext = SynchronizationContext.Current;
        }

        public void Post(Action action)
        {
            if (action == null)
            {
                return;
            }
            _syncContext.Post(delegate(object _)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so a failing action never propagates onto
                    // the context's thread.
                    JsonCodec.Log("StaDispatcher unhandled error: " + ex);
                }
            }, null);
        }
    }
}
