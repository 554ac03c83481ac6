/*
 * Creates one shared T lazily on the first Instance read; Lazy's default mode serializes that
 * creation.
 */
using System;

namespace Netlib2.Basis
{
    public class NetlibSingleton<T> where T : class, new()
    {
        private NetlibSingleton() { }

        private static readonly Lazy<T> LazyInstance = new Lazy<T>(() => new T());
        public static T Instance { get { return LazyInstance.Value; } }
    }
}
