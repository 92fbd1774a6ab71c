/*
 * Stand-in for the Android bindings (Mono.Android, Xamarin.AndroidX.*), which NuGet here does not
 * serve: the types and members that the app calls, under their real names and signatures, doing
 * their work on the stand-in device (StandIn.Device).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using StandIn;

namespace Java.Lang
{
    public class Object
    {
    }

    public class String : Object
    {
        private readonly string _value;

        public String(string value) => _value = value;

        public override string ToString() => _value;
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
        internal Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public string GetString(string key) => Values.TryGetValue(key, out var value) ? value : null;

        public void PutString(string key, string value) => Values[key] = value;
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This stub fixes the value at Tiramisu (API 33) whatever runs it, unlike Android,
            /// where it reports the device's own API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _value;

        private Uri(string value) => _value = value;

        public static Uri Parse(string value) => new Uri(value);

        public override string ToString() => _value;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1
    }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        internal string Path(string fileName) => Device.Current.AppFile("Assets", fileName);
    }

    public class Resources
    {
        public string GetString(int id)
        {
            var name = Device.Current.ResourceName("String", id);
            return Device.Current.ResourceFile("values", "strings.xml").Elements("string")
                .FirstOrDefault(s => (string)s.Attribute("name") == name)?.Value
                ?? throw new NotFoundException($"String resource ID #0x{id:x}");
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Content
{
    public abstract class Context
    {
        public AssetManager Assets { get; } = new AssetManager();

        public Resources Resources { get; } = new Resources();

        /// <summary>
        /// The stand-in device has an app for every view intent, and shows the link opening there.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            Device.Show($"[system] opens in another app: {intent.Data}");
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent()
        {
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; }

        public Bundle Extras { get; private set; }

        /// <summary>
        /// This stub keeps the given bundle itself and drops any earlier one. Android's Intent
        /// instead copies the bundle's entries into its own extras, merging them with those already
        /// there.
        /// </summary>
        public Intent PutExtras(Bundle extras)
        {
            Extras = extras;
            return this;
        }
    }

    public interface IDialogInterface
    {
    }

    public interface IDialogInterfaceOnCancelListener
    {
        void OnCancel(IDialogInterface dialog);
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public interface ISharedPreferences
    {
        ISharedPreferencesEditor Edit();

        string GetString(string key, string defValue);
    }

    public interface ISharedPreferencesEditor
    {
        bool Commit();

        ISharedPreferencesEditor PutString(string key, string value);

        ISharedPreferencesEditor Remove(string key);
    }

    /// <summary>
    /// Kept as Android keeps it, in an XML file of the device's data folder.
    /// </summary>
    internal class SharedPreferences : ISharedPreferences
    {
        private readonly string _file = Path.Combine(Device.Current.DataFolder, "shared_prefs.xml");

        public ISharedPreferencesEditor Edit() => new Editor(this);

        public string GetString(string key, string defValue)
        {
            return Load().TryGetValue(key, out var value) ? value : defValue;
        }

        private Dictionary<string, string> Load()
        {
            return File.Exists(_file)
                ? XElement.Load(_file).Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value)
                : new Dictionary<string, string>();
        }

        private class Editor : ISharedPreferencesEditor
        {
            private readonly List<Action<Dictionary<string, string>>> _changes = new List<Action<Dictionary<string, string>>>();
            private readonly SharedPreferences _preferences;

            internal Editor(SharedPreferences preferences) => _preferences = preferences;

            public bool Commit()
            {
                var values = _preferences.Load();
                _changes.ForEach(change => change(values));
                new XElement("map", values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(_preferences._file);
                return true;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                _changes.Add(values => values[key] = value);
                return this;
            }

            public ISharedPreferencesEditor Remove(string key)
            {
                _changes.Add(values => values.Remove(key));
                return this;
            }
        }
    }
}

namespace AndroidX.Preference
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            // This stub ignores the context and keeps one preferences object per device. Android
            // picks the default preferences file by the context's package name.
            return Device.Current.Preferences ??= new SharedPreferences();
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }

        public string Icon { get; set; }

        public string Label { get; set; }

        public Content.PM.LaunchMode LaunchMode { get; set; }

        public bool MainLauncher { get; set; }

        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        internal View ContentView { get; private set; }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView?.Find(view => view.Id == id) as T;
        }

        /// <summary>
        /// This stub leaves the body empty, so back does nothing unless the app overrides it.
        /// Android's default finishes the activity.
        /// </summary>
        public virtual void OnBackPressed()
        {
        }

        public void RunOnUiThread(Action action)
        {
            if (Device.Current.IsUiThread)
            {
                action();
            }
            else
            {
                Device.Current.Post(action);
            }
        }

        /// <summary>
        /// Inflates Resources/layout/&lt;name&gt;.xml of the app, naming each view's id through
        /// the app's Resource class.
        /// </summary>
        public void SetContentView(int layoutResID)
        {
            var name = Device.Current.ResourceName("Layout", layoutResID);
            ContentView = View.Inflate(this, Device.Current.ResourceFile("layout", name + ".xml"));
        }

        /// <summary>
        /// This stub only checks that styles.xml names the style, throwing NotFoundException
        /// otherwise, and applies nothing from it. Android sets the style as the activity's theme.
        /// </summary>
        public void SetTheme(int resid)
        {
            var name = Device.Current.ResourceName("Style", resid);
            if (Device.Current.ResourceFile("values", "styles.xml").Elements("style").All(s => (string)s.Attribute("name") != name))
            {
                throw new Resources.NotFoundException($"Style {name} not found");
            }
        }

        /// <summary>
        /// OnCreate, OnPause and OnResume are empty here, so an override that skips the base call
        /// goes unnoticed. On Android these base methods must be called, or SuperNotCalledException
        /// is thrown.
        /// </summary>
        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnResume()
        {
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }

    /// <summary>
    /// Shown on the device's screen until dismissed; back cancels it when it is cancelable.
    /// </summary>
    public class AlertDialog : IDialogInterface
    {
        private IDialogInterfaceOnCancelListener _cancelListener;

        private AlertDialog(Builder builder) => Content = builder;

        private Builder Content { get; }

        public void Dismiss()
        {
            if (Device.Current.Dialogs.Remove(this))
            {
                Device.Show($"[dialog] closed: {Content.Message}");
            }
        }

        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => _cancelListener = listener;

        internal void Back()
        {
            if (Content.Cancelable)
            {
                _cancelListener?.OnCancel(this);
                Dismiss();
            }
        }

        internal void Print()
        {
            var button = Content.PositiveText == null ? "" : $" [{Content.PositiveText}]";
            Device.Show($"[dialog] {(Content.Title == null ? "" : Content.Title + ": ")}{Content.Message}{button}");
        }

        public class Builder
        {
            public Builder(Context context)
            {
            }

            internal bool Cancelable { get; private set; }

            internal string Message { get; private set; }

            internal string PositiveText { get; private set; }

            internal string Title { get; private set; }

            public Builder SetCancelable(bool cancelable)
            {
                Cancelable = cancelable;
                return this;
            }

            public Builder SetMessage(string message)
            {
                Message = message;
                return this;
            }

            /// <summary>
            /// This stub ignores the handler, so the button only shows its text. On Android,
            /// tapping it calls the handler and dismisses the dialog.
            /// </summary>
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                PositiveText = text;
                return this;
            }

            public Builder SetTitle(string title)
            {
                Title = title;
                return this;
            }

            public AlertDialog Show()
            {
                var dialog = new AlertDialog(this);
                Device.Current.Dialogs.Add(dialog);
                dialog.Print();
                return dialog;
            }
        }
    }
}

namespace Android.Graphics
{
    public class Typeface
    {
        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            return File.Exists(mgr.Path(path)) ? new Typeface() : throw new Java.Lang.RuntimeException("Font asset not found " + path);
        }
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public class Ringtone
    {
        public void Play() => Device.Show("[sound] notification sound");
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");

        public static Ringtone GetRingtone(Context context, Android.Net.Uri uri) => new Ringtone();
    }
}
