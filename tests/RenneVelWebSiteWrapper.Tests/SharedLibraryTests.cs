/*
 * Tests several shared-library behaviours: how TimedTaskCompletion settles, how
 * KeyValueService.FindBoolean reads stored values, when a push notification counts as outbid, when
 * StartupService tracks events, and how DratetoClientException.LogError trims its stack trace.
 * Console output is captured by swapping Console.Out around an action, and the trace test reads
 * that captured text. Tests run one at a time because the services keep static state and
 * Console.Out is global.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RenneVel.Web.Site.Wrapper;
using RenneVel.Web.Site.Wrapper.Models;
using RenneVel.Web.Site.Wrapper.Services;
using Xunit;

// The app keeps its services in statics and the device writes to standard output: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneVelWebSiteWrapper.Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public async Task TimedTaskCompletionResolvesOnceByCompletionTimeoutOrDisposal()
        {
            var completed = new TimedTaskCompletion(60000, false);
            completed.Complete(0);
            Assert.True(await completed.Task);

            // With no Complete call, the task settles with the constructor's second argument once
            // the timeout passes; when that argument is omitted, the timeout result is true.
            Assert.False(await new TimedTaskCompletion(20, false).Task);
            Assert.True(await new TimedTaskCompletion(20).Task);

            var completedSooner = new TimedTaskCompletion(60000, false);
            completedSooner.Complete(20);
            // WaitAsync caps the wait, so a completion that never fires fails the test instead of
            // hanging it.
            Assert.True(await completedSooner.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            // A later completion time never lengthens the wait: the timeout result comes first.
            var notLengthened = new TimedTaskCompletion(50, false);
            notLengthened.Complete(60000);
            Assert.False(await notLengthened.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            // Disposing settles the task with false, even though a timeout here would also give
            // true.
            var disposed = new TimedTaskCompletion(60000, true);
            disposed.Dispose();
            Assert.False(await disposed.Task);
        }

        [Fact]
        public void FindBooleanIsTrueOnlyForASavedTrue()
        {
            var store = new MemoryKeyValueService();
            store.Save("saved", true);
            store.Save("lower", "true");

            Assert.True(store.FindBoolean("saved"));
            // Only a value saved through the boolean overload reads as true; the string "true"
            // saved directly does not.
            Assert.False(store.FindBoolean("lower"));
            // A missing key yields the default argument, which is false unless given.
            Assert.False(store.FindBoolean("missing"));
            Assert.True(store.FindBoolean("missing", true));
        }

        [Fact]
        public void OnlyALotWithAnOutbidTypeIsOutbid()
        {
            PushNotificationData Notification(string type, bool withLot)
            {
                var data = new PushNotificationData("m") { [PushNotificationData.TypeKey] = type };
                if (withLot)
                {
                    data[PushNotificationData.LotIdKey] = 7;
                }

                return data;
            }

            Assert.True(Notification("OB", true).IsOutbid);
            Assert.True(Notification("OC", true).IsOutbid);
            // Without a lot id, even an "OB" type is not outbid.
            Assert.False(Notification("OB", false).IsOutbid);
            Assert.False(Notification("XX", true).IsOutbid);
        }

        [Fact]
        public void EventsAreTrackedInTheTestingEnvironmentOnly()
        {
            var output = CaptureOutput(() =>
            {
                // The flag is static and is left true after this test, so later tests track
                // events.
                StartupService.UseTestingEnvironment = false;
                StartupService.TrackEvent("InProduction");
                StartupService.UseTestingEnvironment = true;
                StartupService.TrackEvent("InTesting");
            });

            Assert.DoesNotContain("InProduction", output);
            Assert.Contains("[AppCenter] event InTesting", output);
        }

        [Fact]
        public void AnErrorReportCarriesItsCallersTraceCutTo50Lines()
        {
            // On threads of their own, the traces hold only what the test called.
            var shortReport = CaptureOutput(() => OnThread(() => DratetoClientException.LogError("short")));
            // A recursion 70 calls deep gives more frames than the 50-line cap.
            var longReport = CaptureOutput(() => OnThread(() => LogFromDepth(70)));

            var shortTrace = TraceLines(shortReport);
            // The lambda's frame is named after its enclosing test, so it comes first in the
            // trace.
            Assert.Contains(nameof(AnErrorReportCarriesItsCallersTraceCutTo50Lines), shortTrace[0]);
            // A short trace stays under the cap and is not padded.
            Assert.InRange(shortTrace.Length, 2, 49);
            var longTrace = TraceLines(longReport);
            Assert.Equal(50, longTrace.Length);
            Assert.All(longTrace, line => Assert.Contains(nameof(LogFromDepth), line));
        }

        internal static string CaptureOutput(Action action)
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(output);
            try
            {
                // Constructed after the redirection, so any output it writes is captured too.
                new StartupService();
                action();
            }
            finally
            {
                // Restored in finally, so a throwing action cannot leave later tests writing into
                // this capture.
                Console.SetOut(standardOutput);
            }

            return output.ToString();
        }

        private static void OnThread(Action action)
        {
            var thread = new Thread(() => action());
            thread.Start();
            // Join waits for the thread, so all its output is written before the capture is read.
            thread.Join();
        }

        /// <summary>
        /// NoInlining keeps one stack frame per level, so depth 70 gives about 70 LogFromDepth
        /// frames.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogFromDepth(int depth)
        {
            if (depth == 0)
            {
                DratetoClientException.LogError("deep");
                return;
            }

            LogFromDepth(depth - 1);
        }

        private static string[] TraceLines(string report)
        {
            // Drops the report's first line, the message, and any blank lines, leaving only trace
            // lines.
            return report.Split(Environment.NewLine).Skip(1).Where(line => line.Trim().Length > 0).ToArray();
        }

        /// <summary>
        /// In-memory store where Find gives null for a key never saved, and Save overwrites an
        /// existing key.
        /// </summary>
        private class MemoryKeyValueService : KeyValueService
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public override string Find(string key) => _values.TryGetValue(key, out var value) ? value : null;

            public override void Remove(string key) => _values.Remove(key);

            public override void Save(string key, string value) => _values[key] = value;
        }
    }
}
