/*
 * Contract of a named-pipe client: StartAsync connects and takes an action for messages the server
 * pushes, SendMessageToServer returns the server's reply, and Stop disconnects.
 */
using System;
using System.Threading.Tasks;

namespace CommonUtils.OsSystem.NamedPipes
{
    public interface INamedPipeClientWrapper<MessageIn, MessageOut> : IDisposable
        where MessageIn : System.Runtime.Serialization.ISerializable
        where MessageOut : System.Runtime.Serialization.ISerializable
    {
        bool IsStarted { get; }

        Task StartAsync(int timeout = -1, Action<MessageIn> action = null);

        void Stop();

        MessageOut SendMessageToServer(MessageIn message);
    }
}
