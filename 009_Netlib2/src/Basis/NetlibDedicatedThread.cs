/*
 * Runs queued actions on one dedicated background thread. Other threads call InvokeAction to
 * enqueue work and signal an auto-reset event, and Go wakes on that signal, or every
 * ActionWaitTimeoutMilliseconds, to recheck IsTerminated.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Netlib2.Basis
{
    public abstract class NetlibDedicatedThread : NetlibThread
    {
        public static int ActionWaitTimeoutMilliseconds = 100;

        private readonly Queue<Action> _actionsQueue = new Queue<Action>();
        private readonly AutoResetEvent _actionsQueueUpdated = new AutoResetEvent(false);

        protected NetlibDedicatedThread(){}

        protected override void Go()
        {
            while (!IsTerminated)
            {
                // The timeout limits how long a termination request goes unnoticed. One signal can
                // stand for several enqueues, so the inner loop drains the whole queue.
                if (_actionsQueueUpdated.WaitOne(ActionWaitTimeoutMilliseconds))
                {
                    while (true)
                    {
                        Action act;
                        lock (_actionsQueue)
                        {
                            if (_actionsQueue.Count < 1)
                            {
                                break;
                            }
                            act = _actionsQueue.Dequeue();
                        }

                        // The action runs outside the lock, so it may itself call InvokeAction
                        // without blocking; null actions are skipped.
                        act?.Invoke();
                    }
                }
            }
        }

        protected void InvokeAction(Action a)
        {
            lock (_actionsQueue)
            {
                _actionsQueue.Enqueue(a);
                _actionsQueueUpdated.Set();
            }
        }
    }
}
