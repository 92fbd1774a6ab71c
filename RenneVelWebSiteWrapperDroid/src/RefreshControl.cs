/*
 * Connects the SwipeRefresh layout in the activity's content view to an async refresh action. A
 * swipe calls OnRefresh, which awaits the action and then hides the spinner. RefreshFinished lets
 * other code hide the spinner and report success through the supplied callback.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using AndroidX.SwipeRefreshLayout.Widget;

namespace RenneVel.Web.Site.Wrapper.Droid
{
    class RefreshControl : Java.Lang.Object, SwipeRefreshLayout.IOnRefreshListener
    {
        private readonly Func<Task> _refreshAction;
        private readonly Action<bool> _refreshFinished;
        private readonly SwipeRefreshLayout _swipeRefresh;

        internal RefreshControl( Activity activity, Func<Task> refreshAction, Action<bool> refreshFinished )
        {
            _refreshAction = refreshAction;
            _refreshFinished = refreshFinished;
            // The layout must already be inflated by SetContentView, or the lookup yields null.
            _swipeRefresh = activity.FindViewById<SwipeRefreshLayout>(Resource.Id.SwipeRefresh);
            _swipeRefresh.SetOnRefreshListener(this);
        }

        public void RefreshFinished( bool success )
        {
            // The spinner is hidden before the callback runs, so the callback sees the refresh as
            // ended.
            Cancel();
            _refreshFinished( success );
        }

        /// <summary>
        /// Called when the user swipes to refresh, don't use
        /// </summary>
        public async void OnRefresh()
        {
            await RefreshAsync();
        }

        private void Cancel()
        {
            _swipeRefresh.Refreshing = false;
        }

        private async Task RefreshAsync()
        {
            await _refreshAction.Invoke();
            // This runs only after the action's task has completed.
            Cancel();
        }
    }
}
