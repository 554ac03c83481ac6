using System;
using System.Net.Security;

namespace ZalneTo
{
    /// <summary>
    /// Result of secure client connection
    /// </summary>
    public class SecureConnectionResults
    {
        /// <summary>
        /// Exactly one constructor runs, so exactly one of SecureStream and AsyncException is
        /// non-null.
        /// </summary>
        internal SecureConnectionResults(SslStream sslStream)
        {
            SecureStream = sslStream;
        }
        internal SecureConnectionResults(Exception exception)
        {
            AsyncException = exception;
        }

        /// <summary>
        /// Connection exception
        /// </summary>
        public Exception AsyncException { get; }

        /// <summary>
        /// Connected and valid secure stream.
        /// </summary>
        public SslStream SecureStream { get; }
    }
}
