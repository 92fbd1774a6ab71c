using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Graphics;
using AndroidX.AppCompat.App;
using RenneVel.Web.Site.Wrapper.Droid.Services;
using RenneVel.Web.Site.Wrapper.Services;

namespace RenneVel.Web.Site.Wrapper.Droid
{
    /// <summary>
    /// SingleTop means a notification tap on a running instance arrives through OnNewIntent rather
    /// than a new OnCreate.
    /// </summary>
    [Activity( Label = "Drateto", Icon = "@mipmap/icon", Theme = "@style/StartupTheme", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation, LaunchMode = Android.Content.PM.LaunchMode.SingleTop )]
    public class MainActivity : AppCompatActivity
    {
        private object DebugView { get; set; }
        /// <summary>
        /// Static, so OnNewIntent, OnPause and OnResume reach the same instance; each OnCreate
        /// replaces it.
        /// </summary>
        private static AndroidPushService PushService { get; set; }
        private StartupService StartupService { get; set; }
        private AndroidWebViewClient WebViewClient { get; set; }

        public override void OnBackPressed()
        {
            WebViewClient?.GoBack();
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
#if DEBUG
            StartupService.UseTestingEnvironment = true;
#endif
            // Switches from the startup theme to the app theme before base.OnCreate, so the theme
            // is set before the layout is inflated.
            SetTheme(Resource.Style.AuctionAppTheme);
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);
            // Both helpers must be initialised before any service below can show a dialog or post
            // to the UI thread.
            AndroidHelper.Init(this);
            AndroidMessageBox.Init( this );

            StartupService = new StartupService();
            string twoLetterIsoLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            Typeface typeface = CreateMaterialIconsTypeface();
            var keyValueRepository = new AndroidKeyValueRepository(this);
            WebViewClient = new AndroidWebViewClient( this );
            var appWebService = new AppWebService( twoLetterIsoLanguage, StartupService.UseTestingEnvironment, keyValueRepository, WebViewClient );
            PushService = new AndroidPushService( this, appWebService, keyValueRepository );
            PushService.StartupMessageCanceled = appWebService.Start;
            PushService.LoadSettings();
            // Link handling in the web view goes through the push service, which must exist before
            // this assignment.
            WebViewClient.HandleUri = PushService.HandleUri;
            if ( StartupService.UseTestingEnvironment )
            {
                DebugView = new AndroidDebugView( this, typeface, appWebService, PushService );
            }

            // A launch from a notification lets the push service drive navigation; the web service
            // only starts itself when the extras were not handled.
            if ( !PushService.ProcessRemoteNotification( Intent?.Extras ) )
            {
                appWebService.Start();
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // The return value is ignored here, because the page is already loaded and nothing
            // falls back to a plain start.
            PushService.ProcessRemoteNotification( intent?.Extras );
        }

        protected override void OnPause()
        {
            StartupService.TrackEvent( "OnPause" );
            base.OnPause();

            PushService.Stop();
            // CookieManager.Flush exists only from API 21, so older devices skip persisting
            // cookies on pause.
            if ( Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop )
            {
                Android.Webkit.CookieManager.Instance?.Flush();
            }
        }

        protected override void OnResume()
        {
            StartupService.TrackEvent("OnResume");
            base.OnResume();

            PushService.Start();
        }

        private Typeface CreateMaterialIconsTypeface() => Assets.CreateTypeface("Material Icons", "Fonts/MaterialIcons-Regular.ttf");
    }
}
