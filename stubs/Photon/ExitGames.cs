// Stand-in for ExitGames.Client.Photon's Hashtable, EventData and SendOptions: plain data holders.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's key/value table (player properties, event payloads).</summary>
    public class Hashtable : Dictionary<object, object>
    {
    }

    /// <summary>One received event: its code, its content and the actor number of its sender.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    /// <summary>How an event is sent. Only reliability is kept; one process has nothing to lose.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }
}
