/*
 * Stand-in for the App Center SDK (Microsoft.AppCenter, .Analytics, .Crashes), which NuGet here
 * does not serve: only the members the app calls. Nothing is sent anywhere; once AppCenter.Start
 * has named a service, each tracked event or error is written to standard output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly HashSet<Type> StartedServices = new HashSet<Type>();

        public static void Start(string appSecret, params Type[] services)
        {
            StartedServices.UnionWith(services);
        }

        internal static void Write(Type service, string text)
        {
            // As in App Center, a service that was not started drops what it is given.
            if (StartedServices.Contains(service))
            {
                Console.WriteLine($"[AppCenter] {text}");
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            var values = properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            AppCenter.Write(typeof(Analytics), $"event {name} {{{values}}}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            AppCenter.Write(typeof(Crashes), $"error {exception.GetType().Name}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
        }
    }
}
