/*
 * Turns Ctrl+C into a wait handle that code can block on or poll. On non-Unix platforms it
 * subscribes to Console.CancelKeyPress for its lifetime and unsubscribes in Dispose, so each
 * instance should be disposed.
 */
using System;
using System.Threading;

namespace RempackLib {
	public class TerminateHandler : IDisposable {
		public enum TerminateReason {
			None = 0,
			Abort,
			Terminate,
			Interrupt
		}

		private const int PollPeriosMs = 50;
		private readonly EventWaitHandle _terminateHandle = new EventWaitHandle ( false, EventResetMode.ManualReset );
		private readonly Timer _pollTimer;
		private readonly PlatformID _pid;

		public TerminateHandler.TerminateReason Reason { get; private set; }

		public EventWaitHandle TerminateEvent {
			get {
				return _terminateHandle;
			}
		}

		public TerminateHandler () {
			Reason = TerminateReason.None;
			OperatingSystem os = Environment.OSVersion;
			_pid = os.Platform;
			if ( _pid != PlatformID.Unix ) {
				Console.CancelKeyPress += ConsoleCancelKeyPress;
			}
			_pollTimer = new Timer ( PollTimerCallback, null, 0, PollPeriosMs );
		}

		public void Dispose () {
			_pollTimer.Dispose ();
			if ( _pid != PlatformID.Unix ) {
				Console.CancelKeyPress -= ConsoleCancelKeyPress;
			}
		}

		private void ConsoleCancelKeyPress ( object sender, ConsoleCancelEventArgs e ) {
			Reason = TerminateReason.Terminate;
			_terminateHandle.Set ();
			// Cancelling keeps the process alive so code waiting on TerminateEvent can stop on its
			// own; the manual-reset event stays set, so IsTerminated keeps returning true.
			e.Cancel = true;
		}

		private void PollTimerCallback ( object sender ) {
		}

		public bool IsTerminated {
			get {
				return _terminateHandle.WaitOne ( 0 );
			}
		}
	}
}
