/*
 * Drives the local tracing service: commands go out as blocking HTTP GET or POST requests, and
 * results come back as JSON notifications read from a web socket channel. DumpAndCollect ties
 * these together. It opens the channel, sends the dump command, and reads notifications until one
 * with the expected message and data prefix arrives. It then strips that prefix to return the
 * collected folder and closes the channel. The channel returned by RegisterToNotificationChannel
 * belongs to the caller, who must close it through UnregisterFromNotificationChannel; nothing is
 * kept between calls.
 */
using CommonUtils.Network;
using CommonUtils.WRT.Data;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace CommonUtils.WRT
{
    public class WRTApis : IWRTApis
    {
        /// <summary>
        /// These are the notification channel, plus the message, success type and data prefix that
        /// mark a finished dump; GetWRTNotification and DumpAndCollect match incoming notifications
        /// against them.
        /// </summary>
        private const string NOTIFICATION_CHANNEL = "ws://127.0.0.1:8082/ws/wrt2g_notif_channel";
        private const string DUMP_NOTIFICATION_MESSAGE = "trace_stop_notif";
        private const string DUMP_NOTIFICATION_TYPE_SUCCESS = "SUCCESS";
        private const string DUMP_NOTIFICATION_DATA_PREFIX = "Collected data folder: ";

        public WRTApis()
        {

        }

        /// <summary>
        /// Returns an open connection that the caller owns and must later pass to
        /// UnregisterFromNotificationChannel.
        /// </summary>
        public ClientWebSocketWrapper RegisterToNotificationChannel()
        {
            var clientWebSocketWrapper = new ClientWebSocketWrapper();
            clientWebSocketWrapper.ConnectAsync(new Uri(NOTIFICATION_CHANNEL)).Wait();

            return clientWebSocketWrapper;
        }

        public void UnregisterFromNotificationChannel(ref ClientWebSocketWrapper clientWebSocketWrapper)
        {
            clientWebSocketWrapper.Close();
        }

        /// <summary>
        /// Blocks until the service reports a finished dump, then returns the folder named in that
        /// report. A matched notification with a non-success type throws WRTException, and ending
        /// the wait with no match throws at the null check below.
        /// </summary>
        public string DumpAndCollect()
        {
            // The channel is opened before the dump request is sent, so the listener already
            // exists when the service reports completion.
            var clientWebSocketWrapper = RegisterToNotificationChannel();

            try
            {
                var api = "http://localhost:8082/api/wrt/commands/dump";
                SendGetCommand(api);

                var wrtNotification = GetWRTNotification(ref clientWebSocketWrapper, DUMP_NOTIFICATION_MESSAGE, DUMP_NOTIFICATION_DATA_PREFIX);

                if (wrtNotification == null)
                {
                    throw new ArgumentNullException(nameof(wrtNotification));
                }

                // Cutting by the prefix length is sound because GetWRTNotification only returns data
                // that starts with that prefix. Example: data made of the prefix followed by a folder
                // path yields just the path.
                var filesFolder = wrtNotification.Data.Substring(DUMP_NOTIFICATION_DATA_PREFIX.Length);

                return filesFolder;
            }
            finally
            {
                UnregisterFromNotificationChannel(ref clientWebSocketWrapper);
            }
        }

        /// <summary>
        /// set_preset
        /// </summary>
        public void SetPreset(string presetId)
        {
            var api = "http://localhost:8082/api/wrt/set_preset";

            var arguments = new Tuple<string, string>[] { new Tuple<string, string>("preset_id", presetId) };
            SendPostCommand(api, arguments);
        }

        /// <summary>
        /// Reads notifications one at a time and skips any whose message or data prefix does not
        /// match. The first match decides the result: a SUCCESS type is returned and any other type
        /// throws WRTException. An empty read ends the loop and yields null.
        /// </summary>
        private WRTNotification GetWRTNotification(ref ClientWebSocketWrapper clientWebSocketWrapper, string message, string prefix = "")
        {
            bool isCompleted = false;

            while (!isCompleted)
            {
                var notification = clientWebSocketWrapper.GetBuffer(ClientWebSocketWrapper.NOTIFICATION_TIMEOUT, ClientWebSocketWrapper.MAX_BUFFER_SIZE);

                if (notification.Length == 0)
                {
                    // 타임아웃
                    isCompleted = true;
                    continue;
                }

                var wrtNotification = JsonSerializer.Deserialize<WRTNotification>(notification);
                if (wrtNotification.Message == message && wrtNotification.Data.StartsWith(prefix))
                {
                    if (wrtNotification.Type == DUMP_NOTIFICATION_TYPE_SUCCESS)
                    {
                        return wrtNotification;
                    }

                    throw new WRTException("Notification failure");
                }
            }

            return null;
        }

        private string SendGetCommand(string api)
        {
            using var httpClient = new HttpClient();
            HttpResponseMessage response = null;
            // Task.Run plus Wait keeps the method synchronous while the awaits continue on the
            // thread pool rather than the caller's context; failures surface wrapped in
            // AggregateException.
            Task.Run(async () => response = await httpClient.GetAsync(api)).Wait();
            // A non-success status code throws here, before the body is read.
            response.EnsureSuccessStatusCode();

            var responseBody = string.Empty;
            Task.Run(async () => responseBody = await response.Content.ReadAsStringAsync()).Wait();

            return responseBody;
        }

        /// <summary>
        /// Builds a flat JSON object from name/value pairs, and a repeated name keeps its last
        /// value. Example: ("preset_id", "7") becomes {"preset_id":"7"}.
        /// </summary>
        private JsonObject GetJsonContent(Tuple<string, string>[] arguments)
        {
            var jsonContent = new JsonObject();
            foreach (var item in arguments)
            {
                jsonContent[item.Item1] = item.Item2;
            }

            return jsonContent;
        }

        /// <summary>
        /// Uses the same blocking pattern as SendGetCommand, with the arguments sent as a UTF-8
        /// JSON body.
        /// </summary>
        private string SendPostCommand(string api, Tuple<string, string>[] arguments)
        {
            using var httpClient = new HttpClient();
            HttpResponseMessage response = null;

            var jsonContent = JsonSerializer.Serialize(GetJsonContent(arguments));
            var httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            Task.Run(async () => response = await httpClient.PostAsync(api, httpContent)).Wait();
            response.EnsureSuccessStatusCode();

            var responseBody = string.Empty;
            Task.Run(async () => responseBody = await response.Content.ReadAsStringAsync()).Wait();

            return responseBody;
        }
    }
}
