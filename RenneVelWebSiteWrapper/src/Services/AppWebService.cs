/*
 * Decides which page the wrapped web view shows: it builds the start or lot URL from the base
 * address, the language and one-shot query values, hands it to the web view, and watches loading.
 * The first load shows a Loading dialog and runs a wait loop that reloads the page on each timeout
 * until the page reports finished or the dialog is cancelled. Pull-to-refresh uses the same web
 * view through a separate timed completion. The push service sets the token, platform, redirect
 * and expired-token values that the next Start consumes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace RenneVel.Web.Site.Wrapper.Services
{
    public class AppWebService
    {
        private const string DeviceTokenQueryKey = "notificationToken";
        private const string ExpiredTokenQueryKey = "expiredToken";
        private const string GaTrackingQueryParam = "&utm_source=wrapperapp";
        private const string PlatformQueryKey = "platform";
        private const string RedirectUrlQueryKey = "redirectUrl";
        private const int StartingTimeout1 = 10000;
        private const int StartingTimeout2 = 30000;
        private const int TimeoutTrigger = 8000;
        private const string WebBaseAddressKey = "DratetoWebBaseAddress";
        private const string WebBaseAddressProduction = "https://www.bidding-portal.example";
        private const string WebBaseAddressStage = "https://stage.bidding-portal.example";

        private MessageBox _loadingMessage;
        private TimedTaskCompletion _refreshCompletion;
        private TimedTaskCompletion _startupCompletion;
        private int _startupRetryCount;

        public AppWebService(string preferredLanguage, bool useTestingEnvironment, KeyValueService keyValueService, IWebViewClient webViewClient)
        {
            // An "en" preference is sent as "uk"; every other value is passed through unchanged.
            PreferredLanguage = preferredLanguage == "en" ? "uk" : preferredLanguage;
            UseTestingEnvironment = useTestingEnvironment;
            KeyValueService = keyValueService;
            WebViewClient = webViewClient;
            WebViewClient.SetPullToRefresh(OnRefresh, OnRefreshFinished);
            InitializeWebBaseAddress(UseTestingEnvironment ? WebBaseAddressStage : WebBaseAddressProduction);
        }

        public string DeviceToken { get; set; }

        public string NotificationPlatform { get; set; }

        public string RedirectUrl { get; set; }

        public string WebBaseAddress { get; private set; }

        private string ExpiredToken { get; set; }

        private KeyValueService KeyValueService { get; }

        private string PreferredLanguage { get; }

        private Action RemoveExpiredToken { get; set; }

        private bool UseTestingEnvironment { get; }

        private IWebViewClient WebViewClient { get; }

        public void SetExpiredToken(string token, Action remove)
        {
            ExpiredToken = token;
            RemoveExpiredToken = remove;
        }

        public void ShowLot(int saleID, int lotID)
        {
            // A lot id of 0 cannot name a lot page, so the general start page is shown instead.
            if (lotID == 0)
            {
                Start();
                return;
            }

            var url = $"{WebBaseAddress}/pwa-app-outbid?saleID={saleID}&lotID={lotID}&defaultLanguage={PreferredLanguage}{GaTrackingQueryParam}";

            TrackShowUrl("ShowLot", url);
            StartShowUrl(url);
        }

        public void Start()
        {
            // Base query, e.g. base/pwa-app?defaultLanguage=uk&utm_source=wrapperapp; the optional
            // values below are appended after it with AddToUrlQuery.
            var sb = new StringBuilder(WebBaseAddress + "/pwa-app?defaultLanguage=" + PreferredLanguage + GaTrackingQueryParam);

            if (!string.IsNullOrEmpty(DeviceToken))
            {
                sb.AddToUrlQuery(DeviceTokenQueryKey, DeviceToken).AddToUrlQuery(PlatformQueryKey, NotificationPlatform);
            }

            // The expired token is sent once: it is cleared here and the callback removes the
            // stored copy, so later starts omit it.
            if (!string.IsNullOrEmpty(ExpiredToken))
            {
                sb.AddToUrlQuery(ExpiredTokenQueryKey, ExpiredToken);
                ExpiredToken = null;

                RemoveExpiredToken?.Invoke();
            }

            // The redirect is also one-shot, set by register or unregister for the next start
            // only.
            if (!string.IsNullOrEmpty(RedirectUrl))
            {
                sb.AddToUrlQuery(RedirectUrlQueryKey, RedirectUrl);
                RedirectUrl = null;
            }

            var url = sb.ToString();

            TrackShowUrl("ShowStartUrl", url);
            StartShowUrl(url);
        }

        /// <summary>
        /// Ignores an unchanged address; otherwise persists it, which only the testing environment
        /// reads back at startup, and reloads the start page.
        /// </summary>
        public void UpdateWebBaseAddress(string url)
        {
            if (url == WebBaseAddress)
            {
                return;
            }

            WebBaseAddress = url;
            KeyValueService.Save(WebBaseAddressKey, url);
            Start();
        }

        private void InitializeWebBaseAddress(string url)
        {
            if (UseTestingEnvironment)
            {
                // A saved override wins only in the testing environment; production always uses
                // the built-in address.
                WebBaseAddress = KeyValueService.Find(WebBaseAddressKey) ?? url;
            }
            else
            {
                WebBaseAddress = url;
            }
        }

        /// <summary>
        /// Cancelling the Loading dialog clears it, which ends the wait loop, and completes the
        /// pending wait so the loop's await returns.
        /// </summary>
        private void OnLoadingMessageClosed()
        {
            _loadingMessage = null;

            _startupCompletion?.Complete(0);
        }

        private async Task OnRefresh()
        {
            // A second pull while one is pending completes the existing wait with TimeoutTrigger
            // instead of creating another.
            if (_refreshCompletion == null)
            {
                _refreshCompletion = new TimedTaskCompletion(TimeoutTrigger, false);
            }
            else
            {
                _refreshCompletion.Complete(TimeoutTrigger);
            }

            WebViewClient.Reload();

            await _refreshCompletion.Task;

            _refreshCompletion?.Dispose();
            _refreshCompletion = null;
        }

        /// <summary>
        /// On failure the pending completion is detached and disposed instead of completed.
        /// </summary>
        private void OnRefreshFinished(bool success)
        {
            if (success)
            {
                _refreshCompletion?.Complete(0);
            }
            else
            {
                var refreshCompletion = _refreshCompletion;

                _refreshCompletion = null;

                refreshCompletion?.Dispose();
            }
        }

        private void OnShowUrlFinished()
        {
            _startupCompletion?.Complete(0);
        }

        /// <summary>
        /// Each navigation reports to OnShowUrlFinished, which completes the current startup wait.
        /// </summary>
        private void StartShowUrl(string url)
        {
            WebViewClient.ShowUrl(url, OnShowUrlFinished);

            // While a loading message is shown its wait loop runs, and it now waits for this page.
            if (_loadingMessage != null)
            {
                return;
            }

            // No dialog yet: show Loading, let its cancel end the wait, and start a 10000 ms
            // completion plus the wait loop.
            _loadingMessage = MessageBox.Create();
            _loadingMessage.CancelAction = OnLoadingMessageClosed;
            _loadingMessage.Message = "Loading...";
            _loadingMessage.Show();

            _startupCompletion = new TimedTaskCompletion(StartingTimeout1, false);

            StartWaitForStartupCompletion();
        }

        private async void StartWaitForStartupCompletion()
        {
            await WaitForStartupCompletion();
        }

        private static void TrackShowUrl(string eventName, string url)
        {
            var properties = new Dictionary<string, string> {{"url", url}};

            StartupService.TrackEvent(eventName, properties);
        }

        /// <summary>
        /// Each pass awaits the current completion; a true result closes the dialog and resets the
        /// retry count, otherwise it counts a retry, arms a new completion and reloads. Retries 1
        /// and 2 wait 10000 ms, retry 3 and later 30000 ms. The loop also ends once _loadingMessage
        /// is null.
        /// </summary>
        private async Task WaitForStartupCompletion()
        {
            while (_loadingMessage != null)
            {
                var completed = await _startupCompletion.Task;

                _startupCompletion?.Dispose();
                _startupCompletion = null;

                if (completed)
                {
                    _loadingMessage?.Close();
                    _loadingMessage = null;

                    _startupRetryCount = 0;
                    return;
                }

                _startupRetryCount++;
                var timeout = _startupRetryCount >= 3 ? StartingTimeout2 : StartingTimeout1;

                _startupCompletion = new TimedTaskCompletion(timeout, false);

                WebViewClient.Reload();
            }
        }
    }
}
