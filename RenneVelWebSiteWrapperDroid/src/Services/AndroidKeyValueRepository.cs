/*
 * Implements KeyValueService on the app's default Android shared preferences and stores every
 * value as a string. Find returns null for a missing key. Remove and Save each write through an
 * editor with Commit, which finishes writing before it returns.
 */
using Android.Content;
using AndroidX.Preference;
using RenneVel.Web.Site.Wrapper.Services;

namespace RenneVel.Web.Site.Wrapper.Droid.Services
{
    public class AndroidKeyValueRepository : KeyValueService
    {
        public AndroidKeyValueRepository(Context context)
        {
            SharedPreferences = PreferenceManager.GetDefaultSharedPreferences(context);
        }

        private ISharedPreferences SharedPreferences { get; }

        public override string Find(string key)
        {
            return SharedPreferences.GetString(key, null);
        }

        public override void Remove(string key)
        {
            var editor = SharedPreferences.Edit();
            editor.Remove(key);
            editor.Commit();
        }

        public override void Save(string key, string value)
        {
            var editor = SharedPreferences.Edit();
            editor.PutString(key, value);
            editor.Commit();
        }
    }
}
