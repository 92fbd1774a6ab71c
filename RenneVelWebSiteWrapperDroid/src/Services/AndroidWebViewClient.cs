/*
 * Configures the activity's WebView for the wrapped site and decides which navigations stay inside
 * it. ShowUrl records the host of the address it loads. Later link clicks go first to the optional
 * HandleUri hook, then stay in the WebView when the host matches, and otherwise open outside the
 * app through an ACTION_VIEW intent. When a page finishes, any pull-to-refresh is ended and the
 * one-shot callback passed to ShowUrl runs.
 */
using Android.Webkit;
using RenneVel.Web.Site.Wrapper.Services;
using System;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace RenneVel.Web.Site.Wrapper.Droid.Services
{
    public class AndroidWebViewClient : WebViewClient, IWebViewClient
    {
        private readonly Activity _activity;

        /// <summary>
        /// One-shot callback from ShowUrl. It is cleared after the first finished page, so later
        /// page loads do not run it again.
        /// </summary>
        private Action _onShowUrlFinished;

        private RefreshControl _refreshControl;
        
        public AndroidWebViewClient(Activity activity)
        {
            _activity = activity;
            WebView = Initialize(activity);
        }

        public Func<Uri, bool> HandleUri { get; set; }

        private string ActiveHost { get; set; }

        private WebView WebView { get; }

        /// <summary>
        /// Falls back to reloading when there is no history, so a back request on the first page
        /// refreshes it instead of doing nothing.
        /// </summary>
        public void GoBack()
        {
            if (!WebView.CanGoBack())
            {
                WebView.Reload();
            }
            else
            {
                WebView.GoBack();
            }
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            _refreshControl?.RefreshFinished(true);
            _onShowUrlFinished?.Invoke();
            _onShowUrlFinished = null;
        }

        public void Reload()
        {
            WebView.Reload();
        }

        public void SetPullToRefresh(Func<Task> startRefresh, Action<bool> refreshFinished)
        {
            _refreshControl = new RefreshControl(_activity, startRefresh, refreshFinished);
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return OnLoadUrl(view, request.Url.ToString());
        }

        /// <summary>
        /// Older API levels call this string overload instead of the request overload, and both
        /// route into OnLoadUrl.
        /// </summary>
        [Obsolete("deprecated")]
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            return OnLoadUrl(view, url);
        }

        public void ShowUrl(string url, Action onShowUrlFinished)
        {
            _onShowUrlFinished = onShowUrlFinished;
            // Host comparison in OnLoadUrl is exact, so a subdomain of the active host counts as a
            // different host.
            ActiveHost = new Uri(url).Host;
            WebView.LoadUrl(url);
        }

        private static void EnableCookies(WebView webView)
        {
            var cookieManager = CookieManager.Instance;
            cookieManager.SetAcceptCookie(true);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                cookieManager.SetAcceptThirdPartyCookies(webView, true);
            }
        }

        private WebView Initialize(Activity activity)
        {
            var webView = activity.FindViewById<WebView>(Resource.Id.web_view); 
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.DomStorageEnabled = true;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                webView.Settings.MixedContentMode = MixedContentHandling.CompatibilityMode;
            }
            webView.Settings.MinimumFontSize = 0;
            EnableCookies(webView);
            webView.SetWebViewClient(this);
            webView.SetWebChromeClient(new WebChromeClient());

            return webView;
        }

        /// <summary>
        /// Returning true tells the WebView the load was handled elsewhere, while false lets it
        /// load in place.
        /// </summary>
        private bool OnLoadUrl(WebView view, string url)
        {
            var uri = new Uri(url);
            if (HandleUri?.Invoke(uri) ?? false)
            {
                return true;
            }

            if (string.Equals(uri.Host, ActiveHost))
            {
                return false;
            }

            // If no app can open the link, the exception is swallowed and false lets the WebView
            // load it itself.
            try
            {
                WebView.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
