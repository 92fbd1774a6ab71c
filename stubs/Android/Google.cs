/*
 * Stand-in for Google Play services and Firebase Cloud Messaging (Xamarin.GooglePlayServices.*,
 * Xamarin.Firebase.*), which NuGet here does not serve: the device's token is made once and kept
 * in its data folder, task listeners run on the UI thread, and Play services can be set missing
 * on the device (StandIn.Device.PlayServicesMissing).
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Gms.Tasks;
using Android.OS;
using StandIn;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.ServiceMissing ? "SERVICE_MISSING" : $"UNKNOWN_ERROR_CODE({errorCode})";

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return Device.Current.PlayServicesMissing ? ConnectionResult.ServiceMissing : ConnectionResult.Success;
        }

        /// <summary>
        /// A missing Play services app is one the user can install.
        /// </summary>
        public bool IsUserResolvableError(int errorCode) => errorCode == ConnectionResult.ServiceMissing;
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnFailureListener
    {
        void OnFailure(Java.Lang.Exception e);
    }

    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    /// <summary>
    /// A task that has its result; each listener is called on the UI thread.
    /// </summary>
    public class Task : Java.Lang.Object
    {
        private readonly Java.Lang.Object _result;

        internal Task(Java.Lang.Object result) => _result = result;

        public Task AddOnFailureListener(IOnFailureListener listener) => this;

        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            Device.Current.Post(() => listener.OnSuccess(_result));
            return this;
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public Task GetToken() => new Task(new Java.Lang.String(Device.Current.FirebaseToken));
    }

    public class FirebaseMessagingService
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnNewToken(string token)
        {
        }
    }

    /// <summary>
    /// Reads a message from the extras that carry it: google.message_id, the notification's
    /// gcm.notification.title and body, and the data keys, which are all the others.
    /// </summary>
    public class RemoteMessage
    {
        private readonly Bundle _bundle;

        public RemoteMessage(Bundle bundle) => _bundle = bundle;

        public IDictionary<string, string> Data => _bundle.Values
            .Where(v => !v.Key.StartsWith("google.") && !v.Key.StartsWith("gcm."))
            .ToDictionary(v => v.Key, v => v.Value);

        public string MessageId => _bundle.GetString("google.message_id");

        public Notification GetNotification()
        {
            var notification = new Notification(_bundle.GetString("gcm.notification.title"), _bundle.GetString("gcm.notification.body"));
            return notification.Title == null && notification.Body == null ? null : notification;
        }

        public class Notification
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Body { get; }

            public string Title { get; }
        }
    }
}
