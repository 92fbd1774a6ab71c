/*
 * Firebase messaging service that forwards new tokens and incoming messages to the
 * AndroidPushService stored in PushService. Both are dropped while none is set.
 */
using Android.App;
using Firebase.Messaging;

namespace RenneVel.Web.Site.Wrapper.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class AppFirebaseMessagingService : FirebaseMessagingService
    {
        public static AndroidPushService PushService { get; set; }

        public override void OnNewToken(string token)
        {
            PushService?.UpdateDeviceToken(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            PushService?.ProcessRemoteNotification(message, false);
        }
    }
}
