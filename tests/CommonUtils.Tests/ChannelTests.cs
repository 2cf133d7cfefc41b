/*
 * Exercise WRTApis, ClientWebSocketWrapper and NamedPipeClientWrapper against the local servers on
 * port 8082 and the pipe CommonUtilsPipe. The dump test sets presets and reads back the folder the
 * server reports, the socket tests read notifications through timed GetBuffer calls, and the pipe
 * test checks replies, pushed events and the start and stop log messages. The Serial collection
 * runs these tests one at a time, because they share a single server-side preset and every dump
 * notifies every open socket.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils.Network;
using CommonUtils.OsSystem.NamedPipes;
using CommonUtils.WRT;
using Xunit;

namespace CommonUtils.Tests
{
    /// <summary>
    /// The tracing service calls, web socket and named-pipe client through the stand-in servers
    /// that ./test.sh starts.
    /// </summary>
    [Collection("Serial")]
    public class ChannelTests
    {
        /// <summary>
        /// The web socket route of the tracing server, which sends every dump notification to each
        /// socket connected here.
        /// </summary>
        private const string CHANNEL = "ws://127.0.0.1:8082/ws/wrt2g_notif_channel";

        /// <summary>
        /// GetObjectData only meets the ISerializable constraint on the pipe client's type
        /// parameters; the server reads Text as a JSON property.
        /// </summary>
        public class Ping : ISerializable
        {
            public string Text { get; set; }
            public void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue(nameof(Text), Text);
        }

        /// <summary>
        /// Property names match the server's JSON reply: Echo is the Ping sent back, Received the
        /// count of messages in this session.
        /// </summary>
        public class Reply : ISerializable
        {
            public Ping Echo { get; set; }
            public int Received { get; set; }
            public void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue(nameof(Received), Received);
        }

        [Fact]
        public void DumpAndCollect_ReturnsTheFolderOfThePresetsDump()
        {
            var wrt = new WRTApis();
            // Quotes and a space check that the preset survives the JSON request intact and
            // reaches the file unchanged.
            wrt.SetPreset("preset \"7\"");
            var folder = wrt.DumpAndCollect();
            // The server writes "preset: <preset>" followed by a newline into collected.txt inside
            // the folder it reports.
            Assert.Contains("preset: preset \"7\"\n", File.ReadAllText(Path.Combine(folder, "collected.txt")));
            Directory.Delete(folder, true);

            // A null preset clears it, so the server's last notification has type ERROR and
            // DumpAndCollect is expected to throw.
            wrt.SetPreset(null);
            Assert.Throws<WRTException>(() => wrt.DumpAndCollect());
        }

        [Fact]
        public void NotificationChannel_IsOpenOnceRegistered()
        {
            var wrt = new WRTApis();
            var channel = wrt.RegisterToNotificationChannel();
            // No dump has run, so nothing arrives and GetBuffer returns an empty string once its
            // 200 ms are up.
            Assert.Equal(string.Empty, channel.GetBuffer(200));
            wrt.UnregisterFromNotificationChannel(ref channel);
            channel.Dispose();
        }

        [Fact]
        public async Task ClientWebSocket_ReadsMessagesOrNothingInTime()
        {
            using var client = new ClientWebSocketWrapper();
            await client.ConnectAsync(new Uri(CHANNEL));
            Assert.Equal(string.Empty, client.GetBuffer(200));

            using var http = new HttpClient();
            (await http.GetAsync("http://localhost:8082/api/wrt/commands/dump")).EnsureSuccessStatusCode();

            // Each dump pushes two trace_stop_notif messages, INFO and then SUCCESS or ERROR, and
            // each GetBuffer call reads one of them.
            Assert.Contains("\"notif_msg\":\"trace_stop_notif\"", client.GetBuffer(5000));
            Assert.Contains("\"notif_msg\":\"trace_stop_notif\"", client.GetBuffer(5000));
            client.Close();
            client.Dispose();
        }

        [Fact]
        public async Task NamedPipeClient_SendsMessagesAndReceivesEvents()
        {
            var events = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // CommonUtilsPipe is the name the server uses when it is started without an argument.
            using var client = new NamedPipeClientWrapper<Ping, Reply>("CommonUtilsPipe");

            // Waits up to 5000 ms to connect; the action runs once for each message the server
            // pushes on the events pipe.
            await client.StartAsync(5000, ping => events.Enqueue(ping.Text));
            var first = client.SendMessageToServer(new Ping { Text = "one" });
            var second = client.SendMessageToServer(new Ping { Text = "two" });

            // Received counts per session, so a fresh connection gives 1 and then 2.
            Assert.Equal(("one", 1), (first.Echo.Text, first.Received));
            Assert.Equal(("two", 2), (second.Echo.Text, second.Received));
            // Events come on a separate pipe and asynchronously, so the test spins for up to five
            // seconds instead of checking at once.
            Assert.True(SpinWait.SpinUntil(() => events.Count == 2, 5000));
            Assert.Equal(new[] { "one", "two" }, events);

            // Starting again while started, and stopping twice, are expected to log a message
            // rather than throw.
            var log = RecordingLogger.During(() =>
            {
                client.StartAsync(5000).Wait();
                client.Stop();
                Assert.False(client.IsStarted);
                client.Stop();
            });
            Assert.Contains("NamedPipeClientWrapper has already started", log.Messages);
            Assert.Contains("NamedPipeClientWrapper wasn't started", log.Messages);
        }
    }
}
