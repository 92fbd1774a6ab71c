/*
 * Connects Firebase Cloud Messaging on Android to the shared BasePushService logic. The
 * constructor registers this instance as the static target of AppFirebaseMessagingService, so
 * tokens and messages arriving there come here, and it records the message id from the launch
 * intent. Token retrieval first checks Google Play services, then asks FirebaseTokenLoader for the
 * token and reports success or failure to the base class. Incoming messages become
 * PushNotificationData that keeps only non-empty fields, which is then handed to
 * ShowRemoteNotification.
 */
using Android.App;
using Firebase.Messaging;
using Android.Gms.Common;
using Android.Gms.Tasks;
using System.Collections.Generic;
using Android.Content;
using Android.Media;
using System;
using Android.OS;
using RenneVel.Web.Site.Wrapper.Models;
using RenneVel.Web.Site.Wrapper.Services;

namespace RenneVel.Web.Site.Wrapper.Droid.Services
{
    public class AndroidPushService : BasePushService
    {
        private const string GoogleMessageIdKey = "google.message_id";

        private const string GoogleNotificationBodyKey = "gcm.notification.body";

        private const string GoogleNotificationTitleKey = "gcm.notification.title";

        private readonly Context _context;

        private readonly string _googleAppId;

        private readonly FirebaseTokenLoader _tokenLoader;

        public AndroidPushService(Activity activity, AppWebService appWebService, KeyValueService keyValueService)
            : base(appWebService, keyValueService)
        {
            _context = activity;
            // The registration is static, so the most recently constructed service receives all
            // later Firebase callbacks.
            AppFirebaseMessagingService.PushService = this;

            _tokenLoader = new FirebaseTokenLoader(DeviceTokenLoaded, RetrieveDeviceTokenFailed);
            _googleAppId = activity.Resources.GetString(Resource.String.google_app_id);

            // If the launch intent has extras, its message id is stored as StartupNotificationId,
            // and that value is null when the key is absent.
            if (activity.Intent?.Extras is Bundle extras)
            {
                StartupNotificationId = extras.GetString(GoogleMessageIdKey);
            }
        }

        protected override string Platform => "Android3";

        /// <summary>
        /// Returns false without showing anything when the message is null or has no id, because
        /// PushNotificationData is built from that id.
        /// </summary>
        public bool ProcessRemoteNotification(RemoteMessage remoteMessage, bool startupNotification)
        {
            if (remoteMessage == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(remoteMessage.MessageId))
            {
                return false;
            }

            var pushNotificationData = new PushNotificationData(remoteMessage.MessageId);
            var data = remoteMessage.Data;
            var notification = remoteMessage.GetNotification();
            var message = notification?.Body;
            if (!string.IsNullOrEmpty(message))
            {
                pushNotificationData.Add("Message", message);
            }
            var pushNotificationTitle = notification?.Title;
            if (!string.IsNullOrEmpty(pushNotificationTitle))
            {
                pushNotificationData.Add("Title", pushNotificationTitle);
            }

            // Data fields are optional. AddString skips missing or empty values, and AddInt skips
            // missing, non-numeric or zero values, so a payload with LotID "0" produces no LotID
            // entry.
            pushNotificationData.AddString("LotDescription", data);
            pushNotificationData.AddInt("LotID", data);
            pushNotificationData.AddInt("SaleID", data);
            pushNotificationData.AddString("Type", data);
            pushNotificationData.AddString("Currency", data);
            pushNotificationData.AddInt("YourBid", data);
            pushNotificationData.AddInt("NextAcceptedBid", data);

            return ShowRemoteNotification(pushNotificationData, startupNotification);
        }

        /// <summary>
        /// Wraps a bundle in a RemoteMessage and reuses the message path. By default it is treated
        /// as a startup notification.
        /// </summary>
        public bool ProcessRemoteNotification(Bundle bundle, bool startupNotification = true)
        {
            if (bundle == null)
            {
                return false;
            }

            RemoteMessage remoteMessage = new RemoteMessage(bundle);
            return ProcessRemoteNotification(remoteMessage, startupNotification);
        }

        /// <summary>
        /// Plays the device's default notification ringtone. Any exception is caught and ignored,
        /// so a sound failure does not escape this method.
        /// </summary>
        protected override void PlayNotificationSound(string soundFileName)
        {
            try
            {
                var notificationSound = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                var ringTone = RingtoneManager.GetRingtone(_context, notificationSound);
                ringTone.Play();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A Firebase token is requested only when Play services report Success. Otherwise the
        /// failure is reported with the numeric result code in its message.
        /// </summary>
        protected override void RetrieveDeviceToken()
        {
            int result = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(_context);
            if (result == ConnectionResult.Success)
            {
                _tokenLoader.GetToken();
                return;
            }

            if (GoogleApiAvailability.Instance.IsUserResolvableError(result))
            {
                RetrieveDeviceTokenFailed(GoogleApiAvailability.Instance.GetErrorString(result));
            }
            RetrieveDeviceTokenFailed(string.Format("IsGooglePlayServicesAvailable failed. Result: {0}", result));
        }

        /// <summary>
        /// Stores the new token through the base class and then signals that retrieval succeeded.
        /// </summary>
        private void DeviceTokenLoaded(string firebaseToken)
        {
            UpdateDeviceToken(firebaseToken);
            RetrieveDeviceTokenSucceeded();
        }
    }

    /// <summary>
    /// Extension methods that copy one key from a Firebase data dictionary into
    /// PushNotificationData under the same key.
    /// </summary>
    public static class AndroidPushServiceHelper
    {
        public static void AddInt(this PushNotificationData pushNotificationData, string key, IDictionary<string, string> data)
        {
            if (data.TryGetValue(key, out string value))
            {
                // Zero is treated like a missing value. For example, YourBid "0" adds nothing,
                // while "250" adds the int 250.
                if (int.TryParse(value, out int intValue) && (intValue != 0))
                {
                    pushNotificationData.Add(key, intValue);
                }
            }
        }

        public static void AddString(this PushNotificationData pushNotificationData, string key, IDictionary<string, string> data)
        {
            if (data.TryGetValue(key, out string value))
            {
                if (!string.IsNullOrEmpty(value))
                {
                    pushNotificationData.Add(key, value);
                }
            }
        }
    }

    /// <summary>
    /// Bridges the Firebase token task to managed callbacks. It derives from Java.Lang.Object so
    /// that it can be passed to AddOnSuccessListener and AddOnFailureListener.
    /// </summary>
    internal class FirebaseTokenLoader : Java.Lang.Object, IOnSuccessListener, IOnFailureListener
    {
        private readonly Action<string> _onError;

        private readonly Action<string> _onSuccess;

        internal FirebaseTokenLoader(Action<string> onSuccess, Action<string> onError)
        {
            _onSuccess = onSuccess;
            _onError = onError;
        }

        void IOnFailureListener.OnFailure(Java.Lang.Exception e)
        {
            _onError(e.Message);
        }

        void IOnSuccessListener.OnSuccess(Java.Lang.Object result)
        {
            // The task result is the token object, converted to its string form.
            _onSuccess(result.ToString());
        }

        internal void GetToken()
        {
            FirebaseMessaging.Instance.GetToken()
                .AddOnSuccessListener(this)
                .AddOnFailureListener(this);
        }
    }
}
