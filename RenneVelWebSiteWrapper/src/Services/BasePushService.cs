/*
 * Common push-notification logic for a platform subclass, which supplies token retrieval, sound
 * playback and the platform name. Web pages trigger register or unregister through app-scheme
 * URIs; these persist the allow flag and device tokens in the key-value store, pass token,
 * redirect and expired-token values to AppWebService, and restart the web app. Notifications
 * arriving before Start are queued and the chosen one is shown when Start runs; afterwards only
 * startup notifications are acted on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneVel.Web.Site.Wrapper.Models;

namespace RenneVel.Web.Site.Wrapper.Services
{
    public abstract class BasePushService
    {
        public const string DratetoAppScheme = "com.drateto.dratetoapp";

        private const string AllowNotificationsKey = "DratetoAllowNotifications";
        private const string DeviceTokenKey = "DratetoPushDeviceToken";
        private const string ExpiredTokenKey = "DratetoPushExpiredToken";
        private const string PushNotificationsHost = "pushnotifications";
        private const string RegisterSegment = "register";
        private const string UnRegisterSegment = "unregister";

        protected BasePushService(AppWebService appWebService, KeyValueService keyValueService)
        {
            AppWebService = appWebService;
            KeyValueService = keyValueService;
        }

        public Action StartupMessageCanceled { get; set; }

        protected abstract string Platform { get; }

        protected string StartupNotificationId { get; set; }

        /// <summary>
        /// Filled only while not started; each Start takes out one item.
        /// </summary>
        private List<PushNotificationData> StartupNotifications { get; } = new List<PushNotificationData>();

        private AppWebService AppWebService { get; }

        private bool IsEnabled { get; set; }

        private bool IsRegistering { get; set; }

        private bool IsStarted { get; set; }

        private KeyValueService KeyValueService { get; }

        private Action<string> ShowDeviceToken { get; set; }

        public bool HandleUri(Uri uri)
        {
            if (uri.Segments.Length != 2 || string.CompareOrdinal(uri.Scheme, DratetoAppScheme) != 0 || string.CompareOrdinal(uri.Host, PushNotificationsHost) != 0)
            {
                return false;
            }

            var redirectUrl = ParseRedirectUrl(uri.Query);

            if (string.CompareOrdinal(uri.Segments[1], RegisterSegment) == 0)
            {
                Register(redirectUrl);

                return true;
            }

            if (string.CompareOrdinal(uri.Segments[1], UnRegisterSegment) == 0)
            {
                UnRegister(redirectUrl);

                return true;
            }

            return false;
        }

        /// <summary>
        /// The platform and expired token are pushed to AppWebService even when disabled, so a
        /// token left from unregistering is still reported; the cached token is restored and a
        /// fresh one requested only when enabled.
        /// </summary>
        public void LoadSettings()
        {
            IsEnabled = KeyValueService.FindBoolean(AllowNotificationsKey);

            AppWebService.NotificationPlatform = Platform;
            AppWebService.SetExpiredToken(KeyValueService.Find(ExpiredTokenKey), () => { KeyValueService.Remove(ExpiredTokenKey); });

            if (!IsEnabled)
            {
                TrackLoadSettings();
                return;
            }

            ShowNotificationDeviceToken(KeyValueService.Find(DeviceTokenKey));
            RetrieveDeviceToken();

            TrackLoadSettings();
        }

        public void SetShowDeviceToken(Action<string> showDeviceToken)
        {
            ShowDeviceToken = showDeviceToken;
        }

        /// <summary>
        /// Returns true when a queued notification was shown.
        /// </summary>
        public bool Start()
        {
            IsStarted = true;
            return ShowStartupNotification();
        }

        public void Stop()
        {
            IsStarted = false;
        }

        /// <summary>
        /// Ignored unless notifications are allowed in storage. A changed token replaces the stored
        /// one, and a non-empty previous token becomes the expired token that the next start URL
        /// reports once.
        /// </summary>
        public void UpdateDeviceToken(string deviceToken)
        {
            if (!KeyValueService.FindBoolean(AllowNotificationsKey))
            {
                return;
            }

            ShowNotificationDeviceToken(deviceToken);

            var oldDeviceToken = KeyValueService.Find(DeviceTokenKey);
            if (oldDeviceToken == deviceToken)
            {
                return;
            }

            KeyValueService.Save(DeviceTokenKey, deviceToken);

            if (string.IsNullOrEmpty(oldDeviceToken))
            {
                return;
            }

            KeyValueService.Save(ExpiredTokenKey, oldDeviceToken);
            AppWebService.SetExpiredToken(oldDeviceToken, () => { KeyValueService.Remove(ExpiredTokenKey); });
        }

        /// <summary>
        /// The literal keys match LotIdKey and SaleIdKey; a missing LotID reads as 0, so no lot can
        /// be shown.
        /// </summary>
        protected bool CanShowLot(PushNotificationData notification)
        {
            return notification.GetInt("LotID") != 0;
        }

        protected virtual void ClearNotificationCount()
        {
        }

        protected void DoShowLot(PushNotificationData notification)
        {
            AppWebService.ShowLot(notification.GetInt("SaleID"), notification.GetInt("LotID"));
        }

        protected abstract void PlayNotificationSound(string soundFileName);

        protected abstract void RetrieveDeviceToken();

        /// <summary>
        /// Acts only after a register request; the error dialog appears only if no token is known,
        /// and the start page reloads either way so the redirect is followed.
        /// </summary>
        protected void RetrieveDeviceTokenFailed(string errorMessage)
        {
            if (!IsRegistering)
            {
                return;
            }

            if (string.IsNullOrEmpty(AppWebService.DeviceToken))
            {
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = "Unable to register for remote notifications";
                }

                DratetoClientException.LogError(errorMessage);

                var messageBox = MessageBox.Create();
                messageBox.Message = errorMessage;
                messageBox.Show();
            }

            AppWebService.Start();
        }

        protected void RetrieveDeviceTokenSucceeded()
        {
            if (!IsRegistering)
            {
                return;
            }

            AppWebService.Start();
        }

        protected virtual bool ShowRemoteNotification(PushNotificationData notification, bool startupNotification)
        {
            // Every notification is tracked, including ones that get queued or ignored.
            TrackNotification(notification, startupNotification);

            // Before Start, the notification is queued and, as the latest arrival, becomes the one
            // ShowStartupNotification prefers.
            if (!IsStarted)
            {
                StartupNotifications.Add(notification);
                StartupNotificationId = notification.MessageId;

                return true;
            }

            // After Start only notifications passed in as startup ones are handled here; others
            // return false.
            if (!startupNotification)
            {
                return false;
            }

            if (CanShowLot(notification))
            {
                DoShowLot(notification);
                return true;
            }

            // Without a lot, a notification needs a Message text to be shown as a dialog;
            // cancelling it raises StartupMessageCanceled.
            var message = notification.GetString("Message");
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }

            var messageBox = MessageBox.Create();
            messageBox.Message = message;
            messageBox.Title = notification.GetString("Title");

            if (CanShowLot(notification))
            {
                messageBox.ButtonText = "Show Lot";
                messageBox.ButtonAction = () => { DoShowLot(notification); };
            }

            messageBox.CancelAction = OnStartupMessageCanceled;
            messageBox.Show();
            return true;
        }

        private void OnStartupMessageCanceled()
        {
            StartupMessageCanceled?.Invoke();
        }

        /// <summary>
        /// Strips a leading '?', then returns the unescaped value after the 12 characters of
        /// "redirectUrl=" in the first matching pair, e.g. "?x=1&amp;redirectUrl=a%2Fb" gives
        /// "a/b"; null when absent.
        /// </summary>
        private static string ParseRedirectUrl(string query)
        {
            if (query.StartsWith("?"))
            {
                query = query.Substring(1);
            }

            var parts = query.Split('&');
            if (parts.Length == 0)
            {
                return null;
            }

            foreach (var part in parts)
            {
                if (part.StartsWith("redirectUrl="))
                {
                    return Uri.UnescapeDataString(part.Substring(12));
                }
            }

            return null;
        }

        /// <summary>
        /// Stores the redirect for the next start, persists the allow flag and marks registration
        /// so the token callbacks restart the web app.
        /// </summary>
        private void Register(string redirectUrl)
        {
            AppWebService.RedirectUrl = redirectUrl;

            KeyValueService.Save(AllowNotificationsKey, true);
            IsEnabled = true;
            IsRegistering = true;

            RetrieveDeviceToken();

            TrackRegister();
        }

        /// <summary>
        /// Keeps AppWebService's token and any platform display hook in step.
        /// </summary>
        private void ShowNotificationDeviceToken(string deviceToken)
        {
            AppWebService.DeviceToken = deviceToken;

            ShowDeviceToken?.Invoke(deviceToken);
        }

        /// <summary>
        /// Resets the badge hook even when nothing is queued. The remembered id picks its
        /// notification, else the oldest queued one is used; it is removed before being shown as a
        /// startup notification.
        /// </summary>
        private bool ShowStartupNotification()
        {
            ClearNotificationCount();

            if (StartupNotifications.Count == 0)
            {
                return false;
            }

            PushNotificationData notification = null;

            if (!string.IsNullOrEmpty(StartupNotificationId))
            {
                notification = StartupNotifications.FirstOrDefault(n => n.MessageId == StartupNotificationId);
            }

            StartupNotificationId = null;

            if (notification == null)
            {
                notification = StartupNotifications.First();
            }

            StartupNotifications.Remove(notification);

            ShowRemoteNotification(notification, true);
            return true;
        }

        /// <summary>
        /// Events here are sent only in the testing environment, per StartupService.TrackEvent.
        /// </summary>
        private void TrackLoadSettings()
        {
            var properties = new Dictionary<string, string> {{"IsEnabled", IsEnabled.ToString()}};

            if (!string.IsNullOrEmpty(AppWebService.DeviceToken))
            {
                properties.Add("DeviceToken", AppWebService.DeviceToken);
            }

            StartupService.TrackEvent("LoadSettings", properties);
        }

        private void TrackRegister()
        {
            var properties = new Dictionary<string, string> {{"DeviceToken", AppWebService.DeviceToken}, {"RedirectUrl", AppWebService.RedirectUrl}};

            StartupService.TrackEvent("Register", properties);
        }

        private void TrackNotification(PushNotificationData notification, bool startupNotification)
        {
            var properties = new Dictionary<string, string>
            {
                {"StartupNotification", startupNotification.ToString()},
                {"IsEnabled", IsEnabled.ToString()},
                {"IsStarted", IsStarted.ToString()},
                {"SaleID", notification.GetInt("SaleID").ToString()},
                {"LotID", notification.GetInt("LotID").ToString()}
            };

            StartupService.TrackEvent("Notification", properties);
        }

        private void TrackUnRegister()
        {
            var properties = new Dictionary<string, string> {{"RedirectUrl", AppWebService.RedirectUrl}};

            StartupService.TrackEvent("UnRegister", properties);
        }

        /// <summary>
        /// Sets IsStarted false so later notifications are queued again, clears the shown token,
        /// persists the disabled flag, and moves any stored device token to the expired key so the
        /// next start page reports it once; with no stored token any pending expired token is
        /// dropped. The web app then restarts with the redirect.
        /// </summary>
        private void UnRegister(string redirectUrl)
        {
            IsEnabled = false;
            Stop();

            AppWebService.RedirectUrl = redirectUrl;

            ShowNotificationDeviceToken(null);
            KeyValueService.Save(AllowNotificationsKey, false);

            var deviceToken = KeyValueService.Find(DeviceTokenKey);
            if (string.IsNullOrEmpty(deviceToken))
            {
                AppWebService.SetExpiredToken(null, null);
            }
            else
            {
                KeyValueService.Remove(DeviceTokenKey);
                KeyValueService.Save(ExpiredTokenKey, deviceToken);

                AppWebService.SetExpiredToken(deviceToken,
                    () => { KeyValueService.Remove(ExpiredTokenKey); });
            }

            TrackUnRegister();

            AppWebService.Start();
        }
    }
}
