/*
 * Base for workers that run Go on their own background thread and stop cooperatively through a
 * manual-reset terminate event, which Go polls via IsTerminated. Start registers each newly
 * created thread in a static pool so StopAllThreads can dispose them all. Stop signals the event,
 * joins for up to ShutdownWaitTimeMs, then aborts. The winmm imports change the Windows timer
 * resolution.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Netlib2.Basis
{
    public abstract class NetlibThread : IDisposable
    {
        public int ShutdownWaitTimeMs { get; set; } = 1000;
        /// <summary>
        /// Manual-reset, so once set it stays set for every later poll until Start resets it.
        /// </summary>
        public EventWaitHandle TerminateEventHandle { get; } = new EventWaitHandle(false, EventResetMode.ManualReset);
        private Thread _thread;

        protected abstract void Go();

        /// <summary>
        /// Calls to timeBeginPeriod and timeEndPeriod are meant to be paired with the same
        /// millisecond value.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint AppTimeBeginPeriod(uint uMilliseconds);

        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint AppTimeEndPeriod(uint uMilliseconds);

        public string ThreadName { get; set; }

        public bool IsTerminated
        {
            // WaitOne(0) tests the event without blocking.
            get { return TerminateEventHandle == null || TerminateEventHandle.WaitOne(0); }
        }

        private static readonly object ThreadsLock = new object();

        private static List<NetlibThread> _threadsPool = new List<NetlibThread>();

        public void Dispose()
        {
            Stop();
        }

        public void Start()
        {
            // Cleared first so that a restarted worker's Go does not see the earlier stop request.
            TerminateEventHandle.Reset();
            // After Stop has run from another thread, _thread is null, so a new Thread is created;
            // a finished Thread object cannot be started again.
            if (_thread == null)
            {
                Thread value = new Thread(Go)
                {
                    IsBackground = true
                };
                Interlocked.Exchange(ref _thread, value);
                AddThreadToManager(this);
            }

            if ((_thread.ThreadState & ThreadState.Unstarted) != 0)
            {
                _thread.Start();
            }
        }

        public void Stop()
        {
            InitiateShutdown();
            // Joining from the worker's own thread would wait on itself, so a self-stop only sets
            // the event and leaves _thread in place.
            if (_thread != null && Thread.CurrentThread.ManagedThreadId != _thread.ManagedThreadId)
            {
                NetlibException.ExecuteNoException(() =>
                {
                    if (!_thread.Join(ShutdownWaitTimeMs))
                    {
                        _thread.Abort();
                    }
                });
                Interlocked.Exchange(ref _thread, default(Thread));
            }
        }

        public void InitiateShutdown()
        {
            TerminateEventHandle.Set();
        }

        public int ThreadId => _thread?.ManagedThreadId ?? -1;

        public ThreadPriority Priority
        {
            get { return _thread?.Priority ?? ThreadPriority.Normal; }
            set { if (_thread != null) { _thread.Priority = value; } }
        }

        public static void SetAppTimerResolution(uint ms)
        {
            AppTimeBeginPeriod(ms);
        }

        public static void RestoreAppTimerResolution(uint ms)
        {
            AppTimeEndPeriod(ms);
        }

        private static void AddThreadToManager(NetlibThread newThread)
        {
            lock (ThreadsLock)
            {
                // Rebuilds the pool without terminated threads and without the one being added (a
                // restarted thread is no longer terminated), so the list does not grow forever.
                var newThreadsPool = new List<NetlibThread>();
                foreach (NetlibThread thread in _threadsPool)
                {
                    NetlibException.ExecuteNoException(
                        () =>
                        {
                            if (!thread.IsTerminated && thread != newThread)
                                newThreadsPool.Add(thread);
                        }
                    );

                }
                _threadsPool = newThreadsPool;
                _threadsPool.Add(newThread);
            }
        }

        public static void StopAllThreads()
        {
            lock (ThreadsLock)
            {
                // Each Dispose may block for up to ShutdownWaitTimeMs while ThreadsLock is held,
                // so stopping N threads can take about N times that.
                foreach (NetlibThread thread in _threadsPool)
                {
                    NetlibException.ExecuteNoException(() =>
                    {
                        thread.Dispose();
                    });
                }
                _threadsPool.Clear();
            }
        }
    }
}
