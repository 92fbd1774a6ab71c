using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.OS;
using RenneVel.Web.Site.Wrapper.Droid;
using StandIn;
using Xunit;

namespace RenneVelWebSiteWrapper.Tests
{
    /// <summary>
    /// The jobs of the app, each started as the device starts it: MainActivity, launched by the
    /// stand-in device, in a Debug (testing) build.
    /// </summary>
    public sealed class AppJobTests : IDisposable
    {
        private const string Site = "https://stage.bidding-portal.example";
        /// <summary>
        /// Start page that the tests expect the app to build: the site, then /pwa-app, then
        /// language uk for an en-GB device, then the utm_source tag.
        /// </summary>
        private const string StartPage = Site + "/pwa-app?defaultLanguage=uk&utm_source=wrapperapp";
        /// <summary>
        /// Scheme and host of the app's own links; the tests tap these in the page to register or
        /// unregister for pushes.
        /// </summary>
        private const string Links = "com.drateto.dratetoapp://pushnotifications/";

        /// <summary>
        /// A new GUID folder for each test instance, so a token or base address saved by one test
        /// is not there in another; Dispose deletes it.
        /// </summary>
        private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly StringWriter _screen = new StringWriter();
        /// <summary>
        /// Kept so that Dispose can put the real console back after the capture.
        /// </summary>
        private readonly TextWriter _standardOutput = Console.Out;
        private Device _device;

        public AppJobTests()
        {
            // An English device: the site is asked for "uk".
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-GB");
            // From here on, whatever is written to Console lands in _screen, and Screen() reads it
            // back.
            Console.SetOut(_screen);
            _device = new Device(typeof(MainActivity).Assembly, _dataFolder);
        }

        public void Dispose()
        {
            _device.Dispose();
            Console.SetOut(_standardOutput);
            Directory.Delete(_dataFolder, true);
        }

        [Fact]
        public void LaunchLoadsTheStartPageBehindALoadingDialog()
        {
            _device.Launch();

            // Order matters here: the dialog must open after the load starts, and it must close
            // only after the page has finished.
            AssertShownInOrder($"[web] loading {StartPage}", "[dialog] Loading...", $"[web] finished {StartPage}", "[dialog] closed: Loading...");
        }

        [Fact]
        public void LaunchFromATappedNotificationLoadsTheLot()
        {
            // With SaleID 5 and LotID 7, the app must open /pwa-app-outbid?saleID=5&lotID=7 with
            // the usual query, and never the plain start page.
            _device.Launch(Extras("google.message_id=m1", "SaleID=5", "LotID=7"));

            Assert.Contains($"[web] loading {Site}/pwa-app-outbid?saleID=5&lotID=7&defaultLanguage=uk&utm_source=wrapperapp", Screen());
            Assert.DoesNotContain("/pwa-app?", Screen());
        }

        [Fact]
        public void ANotificationTappedWhileRunningLoadsTheLot()
        {
            // Offline, the start page never finishes, so the notification is tapped while the app
            // is still loading.
            _device.Offline = true;
            _device.Launch();
            _device.TapNotification(Extras("google.message_id=m2", "SaleID=3", "LotID=9"));

            Assert.Contains($"[web] loading {Site}/pwa-app-outbid?saleID=3&lotID=9&", Screen());

            // Tapped while the start page was still loading: no loading dialog stays once the lot has loaded.
            _device.Offline = false;
            // Once back online, a swipe reloads, so the lot page can finish. Only the output from
            // the first "[web] page:" onward (the screen dump) is checked for a lingering dialog.
            _device.Swipe();
            _device.ShowScreen();
            Assert.DoesNotContain("[dialog] Loading...", Screen().Substring(Screen().IndexOf("[web] page:", StringComparison.Ordinal)));
        }

        [Fact]
        public void APushInTheBackgroundIsShownOnResumeAndOneInFrontIsLeftToThePlatform()
        {
            _device.Launch();
            // A push that arrives while the app is in the background loads nothing until the app
            // is opened again.
            _device.Home();
            _device.Push(Extras("google.message_id=m3", "SaleID=2", "LotID=4"));
            Assert.DoesNotContain("lotID=4", Screen());

            _device.Open();
            Assert.Contains($"[web] loading {Site}/pwa-app-outbid?saleID=2&lotID=4&", Screen());

            // A push that arrives while the app is in front is left to the platform, so a later
            // reopen loads nothing for lot 8.
            _device.Push(Extras("google.message_id=m4", "SaleID=2", "LotID=8"));
            _device.Home();
            _device.Open();
            Assert.DoesNotContain("lotID=8", Screen());
        }

        [Fact]
        public void TheRegisterLinkSavesATokenAndSendsIt()
        {
            _device.Launch();
            _device.TapLink(Links + "register?redirectUrl=%2Fmy-bids");

            // The token is the \w+ run after notificationToken=, and platform=Android3 and the
            // redirect must follow it in that order.
            var token = Regex.Match(Screen(), $@"\[web\] loading {Regex.Escape(StartPage)}&notificationToken=(\w+)&platform=Android3&redirectUrl=%2Fmy-bids").Groups[1].Value;
            Assert.NotEmpty(token);

            // After a restart, the saved token is sent with the start page again.
            Restart();
            Assert.Contains($"[web] loading {StartPage}&notificationToken={token}&platform=Android3", Screen());
        }

        [Fact]
        public void TheUnregisterLinkSendsTheTokenOnceAsExpired()
        {
            _device.Launch();
            var token = Register();

            _device.TapLink(Links + "unregister?redirectUrl=%2Fhome");
            Assert.Contains($"[web] loading {StartPage}&expiredToken={token}&redirectUrl=%2Fhome", Screen());

            Restart();
            // Because the expected text ends at a newline, the start page is proved to load with
            // nothing appended, so the expired token is not sent a second time.
            AssertShownInOrder($"[web] loading {StartPage}{Environment.NewLine}");
            Assert.DoesNotContain("Token", Screen());
        }

        [Fact]
        public void ARefreshedTokenIsSavedAndTheOldOneSentOnceAsExpired()
        {
            _device.Launch();
            var oldToken = Register();

            _device.NewToken();
            Restart();
            // On the first launch after the refresh, the new token must come with the old one as
            // expiredToken.
            var newToken = Regex.Match(Screen(), $"notificationToken=(\\w+)&platform=Android3&expiredToken={oldToken}").Groups[1].Value;
            Assert.NotEmpty(newToken);
            Assert.NotEqual(oldToken, newToken);

            // On the next launch, the expected text ends at the newline after platform=Android3,
            // so the old token is not sent again.
            Restart();
            Assert.Contains($"[web] loading {StartPage}&notificationToken={newToken}&platform=Android3{Environment.NewLine}", Screen());
        }

        [Fact]
        public void LinksOnTheSiteStayAndOthersOpenInAnotherApp()
        {
            _device.Launch();
            // A link on Site loads in the web view. A link to any other host is handed to another
            // app and never loaded.
            _device.TapLink(Site + "/lots/12");
            _device.TapLink("https://maps.example/auction-house");

            Assert.Contains($"[web] loading {Site}/lots/12", Screen());
            Assert.Contains("[system] opens in another app: https://maps.example/auction-house", Screen());
            Assert.DoesNotContain("[web] loading https://maps.example", Screen());
        }

        [Fact]
        public void PullToRefreshReloadsUntilThePageHasFinished()
        {
            _device.Launch();
            _device.Swipe();

            // The spinner must stop only after the reload has finished.
            AssertShownInOrder("[spinner] refreshing", $"[web] reloading {StartPage}", $"[web] finished {StartPage}", "[spinner] stopped");
        }

        [Fact]
        public void BackGoesBackInTheHistoryOrReloads()
        {
            _device.Launch();
            _device.TapLink(Site + "/lots/12");
            _device.Back();
            _device.Back();

            // The second Back has no history left, so it reloads the start page instead.
            AssertShownInOrder($"[web] loading {Site}/lots/12", $"[web] back to {StartPage}", $"[web] reloading {StartPage}");
        }

        [Fact]
        public void PauseFlushesCookiesAndResumeComesBack()
        {
            _device.Launch();
            _device.Home();
            _device.Open();

            AssertShownInOrder("[AppCenter] event OnPause", "[web] cookies flushed", "[AppCenter] event OnResume");
        }

        [Fact]
        public void TheDebugPanelShowsTheTokenAndSavesOrCancelsTheBaseAddress()
        {
            _device.Launch();
            var token = Register();

            // The first click opens the panel with the token and the current address. Cancel drops
            // the typed address. Clicking settings again while the panel is open saves the new
            // address and loads it.
            _device.Click("settings_button");
            AssertShownInOrder("[view] settings_area shown", $"[view] push_token_text_view: \"{token}\"", $"[view] web_base_address_edit_text: \"{Site}\"");
            _device.Type("web_base_address_edit_text", "https://cancelled.example");
            _device.Click("cancel_button");
            _device.Click("settings_button");
            _device.Type("web_base_address_edit_text", "https://test.example");
            _device.Click("settings_button");

            // Because the text ends at "/", this checks that no page was ever loaded from the
            // cancelled address.
            Assert.DoesNotContain("cancelled.example/", Screen());
            Assert.Contains("[web] loading https://test.example/pwa-app?", Screen());
            Restart();
            Assert.Contains("[web] loading https://test.example/pwa-app?", Screen());
        }

        [Fact]
        public void WithoutPlayServicesTheErrorIsShownAndReportedAndTheSiteStarts()
        {
            // Set before Launch, so the app starts on a device without Google Play services.
            _device.PlayServicesMissing = true;
            _device.Launch();
            _device.TapLink(Links + "register?redirectUrl=%2Fmy-bids");

            // The error is reported to App Center before its dialog shows. The register link still
            // loads the start page with its redirect but with no token.
            AssertShownInOrder("[AppCenter] error DratetoClientException: SERVICE_MISSING", "[dialog] SERVICE_MISSING", $"[web] loading {StartPage}&redirectUrl=%2Fmy-bids");
        }

        [Fact]
        public void ClosingAStartupMessageShowsTheSite()
        {
            // The notification body is shown as a dialog at launch, and it holds back the site
            // until Back closes it.
            _device.Launch(Extras("google.message_id=m5", "gcm.notification.body=Your bid was accepted"));
            Assert.Contains("[dialog] Your bid was accepted", Screen());
            Assert.DoesNotContain("[web] loading", Screen());

            _device.Back();

            AssertShownInOrder("[dialog] closed: Your bid was accepted", $"[web] finished {StartPage}");
        }

        /// <summary>
        /// Each word is split at its first "=" only, so a value may itself contain "=".
        /// </summary>
        private static Bundle Extras(params string[] pairs)
        {
            var extras = new Bundle();
            foreach (var pair in pairs.Select(p => p.Split('=', 2)))
            {
                extras.PutString(pair[0], pair[1]);
            }

            return extras;
        }

        /// <summary>
        /// Each text is searched for from the index where the previous one was found, not from its
        /// end, so the texts must start in the given order. A miss gives -1, and the failure
        /// message prints the whole screen.
        /// </summary>
        private void AssertShownInOrder(params string[] texts)
        {
            var at = 0;
            foreach (var text in texts)
            {
                at = Screen().IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(at >= 0, $"Not shown in this order: {text}{Environment.NewLine}{Screen()}");
            }
        }

        /// <summary>
        /// Taps the page's register link and gives the token that the start page was sent.
        /// </summary>
        private string Register()
        {
            _device.TapLink(Links + "register?redirectUrl=%2Fmy-bids");
            // Takes the first notificationToken= on the screen, so call it before any other
            // registration in a test.
            return Regex.Match(Screen(), "notificationToken=(\\w+)").Groups[1].Value;
        }

        /// <summary>
        /// The app is closed and started again on the same device; only what it shows from then
        /// on counts.
        /// </summary>
        private void Restart()
        {
            // The old device is disposed before the new one opens the same data folder. Clearing
            // the capture makes Screen() show only the new run.
            _device.Dispose();
            _screen.GetStringBuilder().Clear();
            _device = new Device(typeof(MainActivity).Assembly, _dataFolder);
            _device.Launch();
        }

        private string Screen() => _screen.ToString();
    }
}
