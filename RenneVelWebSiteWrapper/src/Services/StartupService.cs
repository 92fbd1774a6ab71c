/*
 * Starts App Center analytics and crash reporting on the first construction per process, picking
 * stage or production secrets from the static UseTestingEnvironment flag as it stands at that
 * moment. TrackEvent forwards events only while that flag is true, so in production no custom
 * events are sent.
 */
using Microsoft.AppCenter;
using System.Collections.Generic;
using Analytics = Microsoft.AppCenter.Analytics.Analytics;
using Crashes = Microsoft.AppCenter.Crashes.Crashes;

namespace RenneVel.Web.Site.Wrapper.Services
{
    public class StartupService
    {
        private const string AppCenterIdAndroidProduction = "<APPCENTER_ANDROID_PRODUCTION_APP_SECRET>";
        private const string AppCenterIdAndroidStage = "<APPCENTER_ANDROID_STAGE_APP_SECRET>";
        private const string AppCenterIdIosProduction = "<APPCENTER_IOS_PRODUCTION_APP_SECRET>";
        private const string AppCenterIdIosStage = "<APPCENTER_IOS_STAGE_APP_SECRET>";

        public static bool UseTestingEnvironment;

        public StartupService()
        {
            StartAppCenter();
        }

        private static bool IsAppCenterStarted { get; set; }

        private static bool TrackEvents => UseTestingEnvironment;

        public static void TrackEvent(string eventName, IDictionary<string, string> properties = null)
        {
            if (TrackEvents)
            {
                Analytics.TrackEvent(eventName, properties);
            }
        }

        private void StartAppCenter()
        {
            // A static flag makes later instances skip starting App Center again.
            if (IsAppCenterStarted)
            {
                return;
            }

            IsAppCenterStarted = true;
            var appCenterAndroidId = UseTestingEnvironment ? AppCenterIdAndroidStage : AppCenterIdAndroidProduction;
            var appCenterIosId = UseTestingEnvironment ? AppCenterIdIosStage : AppCenterIdIosProduction;
            // One call carries both platform secrets in the ios=...;android=... form, and the SDK
            // uses the one for the running platform.
            AppCenter.Start($"ios={appCenterIosId};android={appCenterAndroidId}", typeof(Analytics), typeof(Crashes));
        }
    }
}
