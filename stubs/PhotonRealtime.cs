// Stand-in for Photon Realtime's types that PUN uses (Photon.Realtime, ExitGames.Client.Photon).
using System;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        /// <summary>
        /// A default value here, whereas Photon's SendReliable has reliability turned on.
        /// </summary>
        public static readonly SendOptions SendReliable;
    }
}

namespace Photon.Realtime
{
    public class AppSettings
    {
        public string AppIdRealtime;
        public string FixedRegion;
        public bool UseNameServer = true;
    }

    public enum ReceiverGroup { Others = 0 }

    public enum EventCaching : byte { DoNotCache = 0 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void OnEvent(EventData data) => EventReceived?.Invoke(data);
    }
}
