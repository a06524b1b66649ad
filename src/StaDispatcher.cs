using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using Color = System.Drawing.Color;
using Path = System.IO.Path;
using Image = System.Drawing.Image;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace PptWinAgent
{
    public sealed class StaDispatcher
    {
        private readonly SynchronizationContext _syncContext;

        /// <summary>
        /// Construct this on the UI thread. If the calling thread has no context, it gets a Windows
        /// Forms one, and every posted action runs on the context captured here.
        /// </summary>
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
            // Returns without waiting for the action. Its exceptions are logged here rather than
            // thrown on the UI thread.
            _syncContext.Post(delegate(object _)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    JsonCodec.Log("StaDispatcher unhandled error: " + ex);
                }
            }, null);
        }
    }
}
