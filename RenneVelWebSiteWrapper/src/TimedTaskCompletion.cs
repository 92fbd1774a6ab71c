/*
 * Gives callers a Task<Boolean> that resolves once, by whichever comes first: a timer that sets
 * the chosen timeout result, Complete setting true, or disposal setting false. The constructor
 * arms a CancellationTokenSource with the delay and registers a callback that sets the result when
 * the token fires. Complete can only bring that firing forward through CancelAfter, keeping the
 * target time in _completeAfter. Every path uses TrySetResult, so any later attempt is ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenneVel.Web.Site.Wrapper
{
	public class TimedTaskCompletion : IDisposable
	{
		/// <summary>
		/// 86,400,000 milliseconds, one day, used by the parameterless constructor.
		/// </summary>
		private const Int32 OneDay = 1000 * 60 * 60 * 24 * 1;

		private readonly TaskCompletionSource<Boolean> _taskCompletionSource;
		private readonly CancellationTokenSource _cancellationTokenSource;
		private readonly IDisposable _ctsRegistration;
		private DateTime _completeAfter;
		private Boolean _timeoutResult;

		public TimedTaskCompletion() : this(OneDay, true)
		{
		}

		public TimedTaskCompletion(Int32 completeAfterDelay, Boolean timeoutResult = true)
		{
			_timeoutResult = timeoutResult;
			_completeAfter = DateTime.Now.AddMilliseconds(completeAfterDelay);
			_taskCompletionSource = new TaskCompletionSource<Boolean>();
			_cancellationTokenSource = new CancellationTokenSource(completeAfterDelay);

			// Fires both when the initial delay elapses and when Complete shortens it with
			// CancelAfter.
			_ctsRegistration = _cancellationTokenSource.Token.Register(() =>
			{
				_taskCompletionSource.TrySetResult(_timeoutResult);
			});
		}

		public Boolean IsDisposed { get; private set; }

		public Task<Boolean> Task => _taskCompletionSource.Task;

		public void Complete(Int32 afterMillisecondsDelay)
		{
			// If already disposed then exit silently because really it doesn't matter if called after complete (our objective has been to maintain the task status) or in the case of destroyed we no longer need to complete.
			if (IsDisposed)
			{
				return;
			}

			// Zero or negative resolves true at once and skips the timer, which keeps running but
			// can no longer change the result.
			if (afterMillisecondsDelay <= 0)
			{
				// Complete now, just set the completion result.
				_taskCompletionSource.TrySetResult(true);
				return;
			}

			// Complete never lengthens the wait: created with 5000, an immediate Complete(8000)
			// returns with no change, while Complete(2000) moves the firing sooner.
			var newCompleteAfter = DateTime.Now.AddMilliseconds(afterMillisecondsDelay);

			// Already completed after the specified time or sooner.
			if (newCompleteAfter >= _completeAfter)
			{
				return;
			}

			// After this point we can always set a sooner completion time even if this method does get called directly after I have InCompleted prior.
			_completeAfter = newCompleteAfter;

			// This is here because it doesn't really matter if this function is called after the object is disposed, but we do want to maintain the _completeAfter value for debug-ability.
			if (IsDisposed)
			{
				return;
			}

			// Cancel the token from prior and set it to our new time for a sooner completion time,
			// which completes true like Complete(0).
			_timeoutResult = true;
			_cancellationTokenSource.CancelAfter(afterMillisecondsDelay);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(Boolean disposing)
		{
			if (disposing && !IsDisposed)
			{
				IsDisposed = true;
				// Resolves false before releasing the timer, so awaiting code sees false unless a
				// result was already set.
				_taskCompletionSource.TrySetResult(false);
				_ctsRegistration.Dispose();
				_cancellationTokenSource.Dispose();
			}
		}
	}
}
