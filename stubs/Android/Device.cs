/*
 * Stand-in for an Android device, which this machine does not have. It runs the app's activity
 * marked MainLauncher on one UI thread (a looper with its SynchronizationContext), looks the app's
 * own resource and asset files up next to the app's assembly, keeps its data (shared preferences,
 * the Firebase token) in a data folder, and writes what the screen shows to standard output.
 * The user's and the system's actions are its public methods; each runs on the UI thread and
 * returns once the UI thread has nothing left to do.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Android.Webkit;
using Firebase.Messaging;

namespace StandIn
{
    public sealed class Device : IDisposable
    {
        internal static readonly XNamespace AndroidXml = "http://schemas.android.com/apk/res/android";
        private const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";

        private readonly Looper _looper = new Looper();
        private FirebaseMessagingService _messagingService;

        public Device(Assembly app, string dataFolder)
        {
            App = app;
            DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            Current = this;
        }

        public static Device Current { get; private set; }

        public Activity Activity { get; private set; }

        public bool Offline { get; set; }

        public bool PlayServicesMissing { get; set; }

        internal Assembly App { get; }

        internal string DataFolder { get; }

        internal List<AlertDialog> Dialogs { get; } = new List<AlertDialog>();

        internal bool IsUiThread => _looper.IsCurrent;

        internal SharedPreferences Preferences { get; set; }

        private bool Resumed { get; set; }

        private string TokenFile => Path.Combine(DataFolder, "firebase_token");

        internal string FirebaseToken
        {
            get
            {
                if (!File.Exists(TokenFile))
                {
                    File.WriteAllText(TokenFile, Guid.NewGuid().ToString("N"));
                }

                return File.ReadAllText(TokenFile);
            }
            private set => File.WriteAllText(TokenFile, value);
        }

        public void Launch(Bundle extras = null)
        {
            var type = App.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            Run(() =>
            {
                Show($"[system] {attribute.Label} starts{(extras == null ? "" : " from a notification")}");
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = new Intent().PutExtras(extras);
                activity.SetTheme(ResourceId("Style", attribute.Theme.Substring("@style/".Length)));
                Activity = activity;
                // The activity gets no saved state and is resumed straight after creation. Android
                // also calls OnStart between these two, which this stub's Activity does not have.
                activity.OnCreate(null);
                activity.OnResume();
                Resumed = true;
            });
        }

        public void TapLink(string url) => Run(() => Find<WebView>().TapLink(url));

        public void Swipe() => Run(() => Find<SwipeRefreshLayout>().Swipe());

        public void Back() => Run(() =>
        {
            if (Dialogs.Count > 0)
            {
                Dialogs.Last().Back();
            }
            else
            {
                Activity.OnBackPressed();
            }
        });

        public void Home() => Run(() =>
        {
            Show("[system] home screen; the app is in the background");
            // Only OnPause runs here. Android also stops an activity that leaves the screen,
            // calling OnStop after OnPause.
            Activity.OnPause();
            Resumed = false;
        });

        public void Open() => Run(() =>
        {
            Show("[system] the app is in front");
            Activity.OnResume();
            Resumed = true;
        });

        public void Click(string id)
        {
            var view = OnScreen(id);
            Run(() => view.Tap());
        }

        public void Type(string id, string text)
        {
            var view = (Android.Widget.EditText)OnScreen(id);
            Run(() => view.Text = text);
        }

        /// <summary>
        /// A tapped notification starts the app with the notification's extras, or, as the
        /// activity is SingleTop, hands them to the running one through OnNewIntent.
        /// </summary>
        public void TapNotification(Bundle extras)
        {
            if (Activity == null)
            {
                Launch(extras);
                return;
            }

            Run(() =>
            {
                Show("[system] notification tapped");
                if (Resumed)
                {
                    Activity.OnPause();
                }

                Activity.OnNewIntent(new Intent().PutExtras(extras));
                Activity.OnResume();
                Resumed = true;
            });
        }

        /// <summary>
        /// Firebase calls the app's messaging service on a worker thread of its own.
        /// </summary>
        public void Push(Bundle extras)
        {
            Show("[system] push received");
            OnMessagingService(service => service.OnMessageReceived(new RemoteMessage(extras)));
        }

        public void NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            FirebaseToken = token;
            Show("[system] Firebase issued a new token");
            OnMessagingService(service => service.OnNewToken(token));
        }

        /// <summary>
        /// Prints the page, the open dialogs and every view on the screen that holds text.
        /// </summary>
        public void ShowScreen() => Run(() =>
        {
            Show($"[web] page: {Find<WebView>().Url}");
            Dialogs.ForEach(dialog => dialog.Print());
            Find<View>().PrintShownText();
        });

        public void Dispose()
        {
            _looper.Stop();
        }

        internal static void Show(string line) => Console.WriteLine(line);

        internal void Post(Action action) => _looper.Post(_ => action(), null);

        internal int ResourceId(string kind, string name)
        {
            var field = ResourceClass(kind).GetField(name) ?? throw new Android.Content.Res.Resources.NotFoundException($"No {kind} resource named {name}");
            return (int)field.GetValue(null);
        }

        internal string ResourceName(string kind, int id)
        {
            return ResourceClass(kind).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id)?.Name
                   ?? throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{id:x}");
        }

        /// <summary>
        /// Reads one of the app's resource files, e.g. ("layout", "activity_main.xml").
        /// </summary>
        internal XElement ResourceFile(string folder, string file)
        {
            var path = AppFile("Resources", folder, file);
            return File.Exists(path) ? XElement.Load(path) : throw new Android.Content.Res.Resources.NotFoundException($"File res/{folder}/{file} not found");
        }

        internal string AppFile(params string[] parts)
        {
            return Path.Combine(new[] { Path.GetDirectoryName(App.Location) }.Concat(parts).ToArray());
        }

        private Type ResourceClass(string kind)
        {
            return App.GetTypes().Single(t => t.Name == "Resource" && t.DeclaringType == null).GetNestedType(kind);
        }

        private T Find<T>() where T : View => Activity.ContentView.Find(v => v is T) as T;

        private View OnScreen(string id)
        {
            var view = Activity.FindViewById<View>(ResourceId("Id", id));
            return view?.IsShown == true ? view : throw new InvalidOperationException($"{id} is not on the screen");
        }

        private void Run(Action action)
        {
            _looper.Post(_ => action(), null);
            _looper.Drain();
        }

        private void OnMessagingService(Action<FirebaseMessagingService> call)
        {
            if (_messagingService == null)
            {
                var type = App.GetTypes().Single(t => t.GetCustomAttribute<ServiceAttribute>() != null
                    && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(MessagingEvent)));
                _messagingService = (FirebaseMessagingService)Activator.CreateInstance(type);
            }

            System.Threading.Tasks.Task.Run(() => call(_messagingService)).Wait();
            _looper.Drain();
        }

        /// <summary>
        /// The UI thread: runs what is posted to it one at a time, with itself as the thread's
        /// SynchronizationContext, so awaits come back to it.
        /// </summary>
        private sealed class Looper : SynchronizationContext
        {
            private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
            private readonly Thread _thread;
            private Exception _crash;
            private int _pending;
            private bool _stopped;

            internal Looper()
            {
                _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
                _thread.Start();
            }

            internal bool IsCurrent => Thread.CurrentThread == _thread;

            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (_queue)
                {
                    _pending++;
                }

                _queue.Add(() => callback(state));
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                if (IsCurrent)
                {
                    callback(state);
                    return;
                }

                Post(callback, state);
                Drain();
            }

            /// <summary>
            /// Waits until nothing is left to run; an app crash on the UI thread is thrown here.
            /// </summary>
            internal void Drain()
            {
                lock (_queue)
                {
                    while (_pending > 0)
                    {
                        Monitor.Wait(_queue);
                    }

                    var crash = _crash;
                    _crash = null;
                    if (crash != null)
                    {
                        throw new InvalidOperationException("The app crashed: " + crash.Message, crash);
                    }
                }
            }

            internal void Stop()
            {
                _stopped = true;
                _queue.Add(() => { });
            }

            private void Loop()
            {
                SetSynchronizationContext(this);
                // The device's language is the machine's, or English where the machine has none.
                if (CultureInfo.CurrentUICulture.Name == "")
                {
                    CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                }

                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    if (_stopped)
                    {
                        return;
                    }

                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Show($"[system] FATAL EXCEPTION on the main thread: {e}");
                        // The loop keeps running after a crash: the exception is kept and thrown
                        // from the next Drain. Android instead ends the app's process on an
                        // uncaught exception on the main thread.
                        _crash = e;
                    }

                    lock (_queue)
                    {
                        _pending--;
                        Monitor.PulseAll(_queue);
                    }
                }
            }
        }
    }
}
