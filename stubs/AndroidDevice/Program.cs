/*
 * The stand-in device's start: launches the app's MainLauncher activity on StandIn.Device, with
 * notification extras when given, then takes typed input for the user's and the system's actions
 * and prints what the screen shows.
 *   AndroidDevice [--data FOLDER] [--no-play-services] [key=value ...]
 */
using System;
using System.IO;
using System.Linq;
using Android.OS;
using RenneVel.Web.Site.Wrapper.Droid;
using StandIn;

namespace AndroidDevice
{
    public static class Program
    {
        private const string Help = @"Commands:
  tap <url>                   tap a link in the page
  swipe                       pull the page down to refresh
  back                        press back
  home | open                 go to the home screen | open the app again
  click <id>                  click the button with that id, e.g. settings_button
  type <id> <text>            type into the field with that id, e.g. web_base_address_edit_text
  notification key=value ...  tap a notification with these extras (google.message_id, SaleID, LotID, gcm.notification.body, ...)
  push key=value ...          a push with these extras arrives
  newtoken                    Firebase issues a new token
  offline | online            the network goes away | comes back
  screen                      print what the screen shows
  quit";

        public static void Main(string[] args)
        {
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "android-stand-in");
            var dataIndex = Array.IndexOf(args, "--data");
            if (dataIndex >= 0)
            {
                dataFolder = args[dataIndex + 1];
                args = args.Where((_, i) => i != dataIndex && i != dataIndex + 1).ToArray();
            }

            using var device = new Device(typeof(MainActivity).Assembly, dataFolder)
            {
                PlayServicesMissing = args.Contains("--no-play-services")
            };
            Console.WriteLine($"Stand-in device, data in {dataFolder}. Type help for the commands.");
            var extras = Extras(args.Where(a => a != "--no-play-services").ToArray());
            Do(() => device.Launch(extras));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var argument = string.Join(' ', words.Skip(1));
                switch (words.FirstOrDefault())
                {
                    case "tap": Do(() => device.TapLink(argument)); break;
                    case "swipe": Do(device.Swipe); break;
                    case "back": Do(device.Back); break;
                    case "home": Do(device.Home); break;
                    case "open": Do(device.Open); break;
                    case "click": Do(() => device.Click(argument)); break;
                    case "type": Do(() => device.Type(words[1], string.Join(' ', words.Skip(2)))); break;
                    case "notification": Do(() => device.TapNotification(Extras(words.Skip(1).ToArray()))); break;
                    case "push": Do(() => device.Push(Extras(words.Skip(1).ToArray()))); break;
                    case "newtoken": Do(device.NewToken); break;
                    case "offline": device.Offline = true; break;
                    case "online": device.Offline = false; break;
                    case "screen": Do(device.ShowScreen); break;
                    case "quit": return;
                    case null: break;
                    default: Console.WriteLine(Help); break;
                }
            }
        }

        private static void Do(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine($"[system] {e.Message}");
            }
        }

        /// <summary>
        /// Reads key=value words into a Bundle; a word without "=" goes on the value before it, so
        /// gcm.notification.body=You were outbid keeps its spaces.
        /// </summary>
        private static Bundle Extras(string[] words)
        {
            if (words.Length == 0)
            {
                return null;
            }

            var extras = new Bundle();
            string key = null;
            foreach (var word in words)
            {
                var separator = word.IndexOf('=');
                if (separator > 0)
                {
                    key = word.Substring(0, separator);
                    extras.PutString(key, word.Substring(separator + 1));
                }
                else if (key != null)
                {
                    extras.PutString(key, extras.GetString(key) + " " + word);
                }
            }

            return extras;
        }
    }
}
