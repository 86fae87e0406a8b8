// Stand-in for LabFusion (multiplayer): server state, message routes, received messages and the module relay.
using System;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public enum RelayType : byte { ToServer, ToClients, ToOtherClients }

    /// <summary>
    /// The channel is written into each frame but never acted on. In this stub unreliable messages
    /// travel over the same TCP stream as reliable ones, so they always arrive, and in order,
    /// unlike Fusion's unreliable channel, which may drop them.
    /// </summary>
    public enum NetworkChannel : byte { Reliable, Unreliable }

    public readonly struct MessageRoute
    {
        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Channel = channel; }
        public RelayType Type { get; }
        public NetworkChannel Channel { get; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new(RelayType.ToOtherClients, NetworkChannel.Reliable);
        public static readonly MessageRoute UnreliableToOtherClients = new(RelayType.ToOtherClients, NetworkChannel.Unreliable);
    }

    public readonly struct ReceivedMessage
    {
        internal ReceivedMessage(byte sender, byte[] bytes) { Sender = sender; Bytes = bytes; }
        public byte? Sender { get; }
        internal byte[] Bytes { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            string tag = typeof(TMessage).FullName;
            if (!ModuleMessageManager.Handlers.ContainsKey(tag))
                throw new InvalidOperationException($"Module message {tag} is not registered.");
            if (!NetworkInfo.HasServer) return;
            var writer = new NetWriter(data.GetSize() ?? 64);
            data.Serialize(writer);
            Lobby.Send(route, tag, writer.ToArray());
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected virtual void OnHandleMessage(Network.ReceivedMessage received) { }
        internal void Handle(Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly System.Collections.Generic.Dictionary<string, ModuleMessageHandler> Handlers = new();

        public static void RegisterHandler<TMessage>() where TMessage : ModuleMessageHandler
            => Handlers[typeof(TMessage).FullName] = Activator.CreateInstance<TMessage>();
    }
}
