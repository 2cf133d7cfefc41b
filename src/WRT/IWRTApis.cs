/*
 * Drives the tracing service: SetPreset picks a preset, DumpAndCollect returns the collected
 * folder, and notifications arrive on a web socket.
 */
using CommonUtils.Network;

namespace CommonUtils.WRT
{
    public interface IWRTApis
    {
        ClientWebSocketWrapper RegisterToNotificationChannel();
        void UnregisterFromNotificationChannel(ref ClientWebSocketWrapper clientWebSocketWrapper);
        string DumpAndCollect();
        void SetPreset(string presetId);
    }
}
