using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ZalneTo
{
    /// <summary>
    /// Base class for classes that provide byte stream on demand.
    /// </summary>
    public abstract class BaseProvider : ICloneable, IDisposable
    {
        protected String Uri;
        protected EventWaitHandle TerminateEvent;
        protected BaseProvider(string uri, EventWaitHandle terminateEvent)
        {
            Uri = uri;
            TerminateEvent = terminateEvent;
        }
        /// <summary>
        /// Closes the source. The terminate event belongs to the loader, which sets it to wake
        /// blocked reads.
        /// </summary>
        public abstract void Dispose();
        public void SetTerminateEvent(EventWaitHandle terminateEvent)
        {
            TerminateEvent = terminateEvent;
        }
        /// <summary>
        /// tsFrom is the requested start position; an implementation may ignore it.
        /// </summary>
        public abstract void Open(double tsFrom);
        public abstract void Close();
        /// <summary>
        /// Returns false once TerminateEvent is signalled or the stream is unreadable; read loops
        /// stop on that.
        /// </summary>
        public abstract bool IsValid();
        /// <summary>
        /// Feeds bytes into specified buffer
        /// </summary>
        public abstract int Feed(byte[] buff);

        public string GetUri()
        {
            return this.Uri;
        }
        public abstract object Clone();
        public abstract ulong GetTimeConsumedMs();
        public abstract ulong GetUptimeMs();
    };
}
