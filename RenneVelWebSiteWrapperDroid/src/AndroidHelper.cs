/*
 * Static Android helpers for loading a typeface from the app assets with a descriptive error,
 * reading an integer from a Bundle string entry, and posting actions to the UI thread. Init must
 * run before RunOnUIThread, because the activity is held in a static property that stays null
 * until then.
 */
using System;
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;

namespace RenneVel.Web.Site.Wrapper.Droid
{
    public static class AndroidHelper
    {
        private static Activity Activity { get; set; }

        public static Typeface CreateTypeface(this AssetManager assetManager, string fontFamily, string fontPath)
        {
            try
            {
                return Typeface.CreateFromAsset(assetManager, fontPath);
            }
            catch (Java.Lang.RuntimeException e)
            {
                // Wraps the Java error so the message names the font family and asset path, and
                // keeps the original as the inner exception.
                throw new DratetoClientException(
                    $"Cannot load FontFamily {fontFamily} from file {fontPath}. Did you include the font in the Assets/Fonts folder with BuildAction AndroidAsset and ran a full rebuild?\r\nError: {e}",
                    e);
            }
        }

        public static int GetStringToInt(this Bundle bundle, string key)
        {
            string value = bundle.GetString(key);
            // For example, "42" gives 42, while a missing key, "abc" or a value outside int range
            // gives 0.
            if (value != null && int.TryParse(value, out int result)) return result;
            return 0;
        }

        public static void Init(Activity activity)
        {
            Activity = activity;
        }

        public static void RunOnUIThread(this Action action)
        {
            // Uses the activity from the most recent Init call.
            Activity.RunOnUiThread(action);
        }
    }
}
