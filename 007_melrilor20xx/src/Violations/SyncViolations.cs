/*
 * Keeps a local cache of remote violations fresh from a dispatcher timer that ticks every three
 * seconds on the thread that created the object. Until the service is marked both online and
 * authenticated, a tick may start a background authentication attempt, spaced by a ten-second
 * recheck plus a back-off that grows after each HTTP 401. Once both flags are set, a background
 * download replaces the cache every two minutes, or sooner after SyncNow. The timer and the
 * background tasks share the cache and its timestamp under _lock, the two ManualResetEvent flags
 * and the back-off counter. OnUpdated reports each successful refresh.
 */
using melrilor20xx.Violations.Model;
using LoggerLib;
using Netlib2.SyncPrimitives;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace melrilor20xx.Violations
{
    public class SyncViolations
    {
        private static readonly TimeSpan OnlineRecheckPeriod = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ViolationsReoladPeriod = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan TimerTickPeriod = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Extra seconds added to the online recheck period. Background tasks change it and the
        /// timer reads it, so it is updated only through plain resets and the CompareExchange loop
        /// below.
        /// </summary>
        private volatile int _failedAuthenticationDelaySeconds =0;
        private const int FailedAuthenticationDelayIncrease = 10;
        private const int FailedAuthenticationDelayMax = 300;

        private readonly object _lock = new object();
        /// <summary>
        /// Each sync replaces this list with a new one instead of changing it, and the replacement
        /// happens under _lock.
        /// </summary>
        private List<ViolationData> _violationsStorage = new List<ViolationData>();
        private DateTime _lastUpdated = DateTime.MinValue;
        private string _currentPpe;

        /// <summary>
        /// Earliest time of the next download. DateTime.MinValue means the next authenticated tick
        /// downloads at once.
        /// </summary>
        private DateTime _nextSyncAt = DateTime.MinValue;
        /// <summary>
        /// Set while a background authentication task runs, so timer ticks do not stack up further
        /// attempts.
        /// </summary>
        private readonly ThreadSafeBool _isAuthenticating = new ThreadSafeBool(false);

        public delegate void DlgOnUpdated(SyncViolations syncViolations);
        public event DlgOnUpdated OnUpdated;
        public string CurrentPpe { get { lock (_lock) { return _currentPpe; } } set { lock (_lock) { _currentPpe = value; } } }

        /// <summary>
        /// Both events serve as flags that the timer polls with WaitOne(0). A download starts only
        /// when both are set.
        /// </summary>
        public ManualResetEvent IsOnline = new ManualResetEvent(false);
        public ManualResetEvent IsAuthentificated = new ManualResetEvent(false);

        /// <summary>
        /// True until the first tick, and again after SyncNow. The tick that sees it raises
        /// OnUpdated so subscribers show the current cache right away.
        /// </summary>
        private bool _isFirstCall = true;
        private DateTime _lastCheckOnline = DateTime.MinValue;

        /// <summary>
        /// Loads the saved account before the first tick, because TryAuthenticate checks
        /// SyncClient.HasCredentials. The timer uses the current thread's dispatcher, so the object
        /// has to be created on a thread that runs one.
        /// </summary>
        public SyncViolations()
        {
            SyncClient.UpdateAccountData();

            DispatcherTimer timer = new DispatcherTimer(TimerTickPeriod, DispatcherPriority.Normal, Callback, Dispatcher.CurrentDispatcher);
            timer.Start();
        }

        /// <summary>
        /// Clearing the account also resets the profile to 0. With the authenticated flag down,
        /// later ticks only try to authenticate, and that stops at once because no credentials
        /// remain.
        /// </summary>
        public void Logout()
        {
            SyncClient.ClearAccountData();
            IsAuthentificated.Reset();
        }

        /// <summary>
        /// Any failure goes to HandleWebException or the log and is not thrown. A success sets both
        /// flags and clears the back-off.
        /// </summary>
        public void TryAuthenticate()
        {
            if (_isAuthenticating.IsTrue)
                return;            // already running, prevent many tasks in background

            if (!SyncClient.HasCredentials)
                return;            // no saved credentials

            Task.Run(() =>
            {
                // The flag is set only once the task starts running, and it is reset after both
                // success and failure.
                _isAuthenticating.Set();

                try  // background authentication for getting violations
                {
                    LoggerCorewrap._LogDebug("Фоновая попытка авторизации для получения нарушений (/users/current.json)");

                    // GetCurrentPpe returns "0" without a request when sync is off, so in that
                    // case this succeeds and both flags are set.
                    CurrentPpe = SyncClient.GetCurrentPpe(null, null);
                    IsOnline.Set();
                    IsAuthentificated.Set();

                    LoggerCorewrap._LogDebug("Фоновая попытка авторизации: успешно");
                    DropUnsuccessAuthDelay();
                }
                catch (WebException ex)
                {
                    LoggerCorewrap._LogDebug($"Фоновая попытка авторизации: ошибка '{ex.Message}'");
                    HandleWebException(ex);
                }
                catch (Exception ex)
                {
                    LoggerCorewrap._LogDebug($"Фоновая попытка авторизации: общая ошибка '{ex.Message}'");
                }
            
                _isAuthenticating.Reset();
            });
        }

        /// <summary>
        /// Takes effect on the next tick. That tick raises OnUpdated and downloads immediately, but
        /// only if the online and authenticated flags are already set.
        /// </summary>
        public void SyncNow()
        {
            _nextSyncAt = DateTime.MinValue;
            _isFirstCall = true;
        }

        /// <summary>
        /// Runs on the dispatcher thread every three seconds.
        /// </summary>
        private void Callback(object sender, EventArgs eventArgs)
        {
            if (_isFirstCall)  // first move
            {
                _isFirstCall = false;
                OnUpdated?.Invoke(this);
                _nextSyncAt = DateTime.Now;
            }

            // Either flag down: no download. At most one authentication attempt starts per recheck
            // period, and the tick returns.
            if (!IsOnline.WaitOne(0) || !IsAuthentificated.WaitOne(0))
            {
                // The wait between attempts is ten seconds plus the back-off. After three 401
                // replies in a row the back-off is 30, so attempts come about every 40 seconds.
                // The back-off stops at 300, about every 310 seconds. Ticks every three seconds
                // make the real gap slightly longer.
                if (DateTime.Now - _lastCheckOnline > OnlineRecheckPeriod + TimeSpan.FromSeconds(_failedAuthenticationDelaySeconds))
                {
                    _lastCheckOnline = DateTime.Now;
                    TryAuthenticate();      // check online network and try authenticating
                }
                return;
            }

            // The next download time is moved forward before the task starts, so a slow or failing
            // download is not repeated on the following ticks.
            DateTime curTime = DateTime.Now;
            if (curTime < _nextSyncAt)
                return;
            else
                _nextSyncAt = curTime + ViolationsReoladPeriod;

            // Download and parsing run off the dispatcher thread; only the swap of the cache
            // happens under the lock.
            Task.Run(() =>              // syncronization
            {
                try
                {
                    LoggerCorewrap._LogDebug("Фоновая синхронизация с /circstatistic/markers.json");

                    JToken violationsData = SyncClient.GetRemoteViolations();

                    // The response is one object keyed by violation id. Only values that are
                    // objects become ViolationData; other tokens in the response are skipped.
                    var newData = violationsData.Children<JProperty>().Select(p => p.Value).OfType<JObject>().Select(item => new ViolationData(item, ""));

                    lock (_lock)
                    {
                        _violationsStorage = new List<ViolationData>(newData);
                        _lastUpdated = DateTime.Now;
                    }

                    LoggerCorewrap._LogDebug("Фоновая синхронизация: успешно обработан /circstatistic/markers.json");
                    IsOnline.Set();
                    IsAuthentificated.Set();
                    // This invocation runs on the worker thread, unlike the first-tick one, so
                    // handlers that touch UI have to marshal to the dispatcher themselves.
                    OnUpdated?.Invoke(this);
                }
                catch (WebException ex)
                {
                    LoggerCorewrap._LogDebug($"Фоновая синхронизация: ошибка '{ex.Message}'");
                    HandleWebException(ex);
                }
                catch (Exception ex)
                {
                    LoggerCorewrap._LogDebug($"Фоновая синхронизация: общая ошибка '{ex.Message}'");
                }
            });
        }

        /// <summary>
        /// A 401 reply means the server was reached but refused the credentials: the back-off
        /// grows, the online flag stays set and only the authenticated flag drops. Any other web
        /// failure drops both flags.
        /// </summary>
        private void HandleWebException(WebException ex)
        {
            if (ex?.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    IncreaseUnsuccessAuthDelay();

                    IsOnline.Set();
                    IsAuthentificated.Reset();
                    return;
                }
            }
            IsOnline.Reset();
            IsAuthentificated.Reset();
        }

        /// <summary>
        /// Returns the current list object under the lock. A later sync assigns a new list, so a
        /// list already returned is not changed by that sync.
        /// </summary>
        public List<ViolationData> GetViolationsData()
        {
            lock (_lock)
            {
                return _violationsStorage;
            }
        }

        public DateTime LastUpdateTimestamp
        {
            get
            {
                lock (_lock)
                {
                    return _lastUpdated;
                }
            }
        }

        /// <summary>
        /// Retries when another thread changed the value between the read and the swap, so
        /// concurrent 401 replies each add ten seconds without losing an update, up to 300.
        /// </summary>
        private void IncreaseUnsuccessAuthDelay()
        {
            int original, newValue;
            do
            {
                original = _failedAuthenticationDelaySeconds;
                newValue = Math.Min(original + FailedAuthenticationDelayIncrease, FailedAuthenticationDelayMax);
            } while (Interlocked.CompareExchange(ref _failedAuthenticationDelaySeconds, newValue, original) != original);
        }

        /// <summary>
        /// A successful authentication removes the whole back-off, so the recheck period goes back
        /// to ten seconds.
        /// </summary>
        private void DropUnsuccessAuthDelay()
        {
            _failedAuthenticationDelaySeconds = 0;
        }
    }
}
