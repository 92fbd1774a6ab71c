/*
 * Stand-in for Android's views, web view and the AndroidX widgets that the app's layout holds:
 * a view tree inflated from the app's layout file, showing on the device's screen what changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Widget;
using StandIn;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View
    {
        private ViewStates _visibility;

        public View(Context context) => Context = context;

        public event EventHandler Click;

        public Context Context { get; }

        public int Id { get; private set; }

        /// <summary>
        /// Only visibility up the tree is checked here; Android's isShown also needs the view to be
        /// attached to a window.
        /// </summary>
        public bool IsShown => _visibility == ViewStates.Visible && (Parent?.IsShown ?? true);

        public ViewStates Visibility
        {
            get => _visibility;
            set
            {
                if (_visibility == value)
                {
                    return;
                }

                _visibility = value;
                Device.Show($"[view] {IdName} {(value == ViewStates.Visible ? "shown" : "hidden")}");
                PrintShownText();
            }
        }

        internal List<View> Children { get; } = new List<View>();

        internal string IdName { get; private set; }

        internal View Parent { get; private set; }

        internal View Find(Func<View, bool> match)
        {
            return match(this) ? this : Children.Select(child => child.Find(match)).FirstOrDefault(view => view != null);
        }

        internal virtual void PrintShownText()
        {
            if (IsShown)
            {
                Children.ForEach(child => child.PrintShownText());
            }
        }

        internal void Tap() => Click?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Android's inflater: unqualified tags name android.widget or android.webkit classes,
        /// qualified ones their full class; either way the class's simple name is looked up here.
        /// </summary>
        internal static View Inflate(Context context, XElement element)
        {
            var name = element.Name.LocalName.Split('.').Last();
            // An unknown tag throws InvalidOperationException in this stub, whereas Android's
            // LayoutInflater throws InflateException.
            var type = typeof(View).Assembly.GetTypes().SingleOrDefault(t => t.Name == name && typeof(View).IsAssignableFrom(t))
                       ?? throw new InvalidOperationException($"Error inflating class {element.Name.LocalName}");
            var view = (View)Activator.CreateInstance(type, context);
            var id = (string)element.Attribute(Device.AndroidXml + "id");
            if (id != null)
            {
                view.IdName = id.Substring(id.IndexOf('/') + 1);
                view.Id = Device.Current.ResourceId("Id", view.IdName);
            }

            view._visibility = Enum.Parse<ViewStates>((string)element.Attribute(Device.AndroidXml + "visibility") ?? "visible", true);
            if (view is TextView textView)
            {
                textView.SetText((string)element.Attribute(Device.AndroidXml + "text") ?? "");
            }

            foreach (var child in element.Elements().Select(e => Inflate(context, e)))
            {
                child.Parent = view;
                view.Children.Add(child);
            }

            return view;
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }
    }
}

namespace Android.Widget
{
    public class LinearLayout : Views.ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : Views.View
    {
        private string _text;

        public TextView(Context context) : base(context)
        {
        }

        public string Text
        {
            get => _text;
            set
            {
                SetText(value);
                PrintShownText();
            }
        }

        internal void SetText(string text) => _text = text;

        internal override void PrintShownText()
        {
            if (IsShown)
            {
                Device.Show($"[view] {IdName}: \"{_text}\"");
            }
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    public class SwipeRefreshLayout : Android.Views.ViewGroup
    {
        private IOnRefreshListener _listener;
        private bool _refreshing;

        public SwipeRefreshLayout(Context context) : base(context)
        {
        }

        public interface IOnRefreshListener
        {
            void OnRefresh();
        }

        public bool Refreshing
        {
            get => _refreshing;
            set
            {
                if (_refreshing != value)
                {
                    _refreshing = value;
                    Device.Show(value ? "[spinner] refreshing" : "[spinner] stopped");
                }
            }
        }

        public void SetOnRefreshListener(IOnRefreshListener listener) => _listener = listener;

        internal void Swipe()
        {
            Refreshing = true;
            _listener?.OnRefresh();
        }
    }
}

namespace Android.Webkit
{
    public enum MixedContentHandling
    {
        AlwaysAllow = 0,
        NeverAllow = 1,
        CompatibilityMode = 2
    }

    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();

        public void Flush() => Device.Show("[web] cookies flushed");

        /// <summary>
        /// Ignored in this stub, unlike Android, where this sets whether the app's web views accept
        /// cookies.
        /// </summary>
        public void SetAcceptCookie(bool accept)
        {
        }

        /// <summary>
        /// Ignored here, whereas Android sets whether this web view accepts third-party cookies.
        /// </summary>
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept)
        {
        }
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public class WebChromeClient
    {
    }

    /// <summary>
    /// These values are only stored in this stub; no page load reads them, unlike Android's
    /// WebSettings.
    /// </summary>
    public class WebSettings
    {
        public bool DomStorageEnabled { get; set; }

        public bool JavaScriptEnabled { get; set; }

        public int MinimumFontSize { get; set; }

        public MixedContentHandling MixedContentMode { get; set; }
    }

    public class WebViewClient
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
#pragma warning disable 618
            return ShouldOverrideUrlLoading(view, request.Url.ToString());
#pragma warning restore 618
        }

        [Obsolete("deprecated")]
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
    }

    /// <summary>
    /// Keeps a history, and reports each page as finished on the UI thread after the call that
    /// loaded it; while the device is offline no page finishes.
    /// </summary>
    public class WebView : Android.Views.View
    {
        private readonly List<string> _history = new List<string>();
        private int _index = -1;
        private WebViewClient _client = new WebViewClient();

        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url => _index < 0 ? null : _history[_index];

        public bool CanGoBack() => _index > 0;

        public void GoBack()
        {
            if (CanGoBack())
            {
                _index--;
                Load("back to");
            }
        }

        public void LoadUrl(string url)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(url);
            _index++;
            Load("loading");
        }

        public void Reload()
        {
            if (Url != null)
            {
                Load("reloading");
            }
        }

        /// <summary>
        /// The client is dropped in this stub, unlike Android, which keeps it for callbacks such as
        /// progress, JavaScript dialogs and titles.
        /// </summary>
        public void SetWebChromeClient(WebChromeClient client)
        {
        }

        public void SetWebViewClient(WebViewClient client) => _client = client;

        internal void TapLink(string url)
        {
            if (!_client.ShouldOverrideUrlLoading(this, new Request(url)))
            {
                LoadUrl(url);
            }
        }

        private void Load(string what)
        {
            var url = Url;
            Device.Show($"[web] {what} {url}{(Device.Current.Offline ? " (no answer: offline)" : "")}");
            if (!Device.Current.Offline)
            {
                Device.Current.Post(() =>
                {
                    Device.Show($"[web] finished {url}");
                    _client.OnPageFinished(this, url);
                });
            }
        }

        private class Request : IWebResourceRequest
        {
            internal Request(string url) => Url = Android.Net.Uri.Parse(url);

            public Android.Net.Uri Url { get; }
        }
    }
}
