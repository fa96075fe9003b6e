// Stand-in for Photon PUN 2: no server. Offline by default; CreateRoom makes this client the master of one room
// whose properties merge as Photon's do. Events this client raises are printed (and handed back to itself where
// Photon would); ReceiveEvent is the network handing in another player's event.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get { return TryGetValue(key, out object v) ? v : null; } set { base[key] = value; } }
    }
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
    public class EventData
    {
        public byte Code; public object CustomData; public int Sender;
        public EventData() { }
        public EventData(byte code, object data, int sender) { Code = code; CustomData = data; Sender = sender; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public class RaiseEventOptions { public ReceiverGroup Receivers; public int[] TargetActors; public static readonly RaiseEventOptions Default = new RaiseEventOptions(); }
    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room : RoomInfo
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Room(string name) { }
        /// <summary>Merges the given keys into the room's properties; a null value removes its key.</summary>
        public bool SetCustomProperties(Hashtable changes, Hashtable expected = null, object webFlags = null)
        {
            if (changes == null) return false;
            foreach (var pair in changes) { if (pair.Value == null) CustomProperties.Remove(pair.Key); else CustomProperties[pair.Key] = pair.Value; }
            return true;
        }
        /// <summary>Another player joins the room (the network's side).</summary>
        public Player AddPlayer(int actorNumber) { var p = new Player(actorNumber); Players[actorNumber] = p; return p; }
        public void RemovePlayer(int actorNumber) { Players.Remove(actorNumber); }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static readonly List<object> targets = new List<object>();
        /// <summary>Every event this client raised, in order (the stand-in's wire).</summary>
        public static readonly List<EventData> SentEvents = new List<EventData>();
        public static readonly List<RaiseEventOptions> SentOptions = new List<RaiseEventOptions>();
        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(1);
        public static Player MasterClient { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => !InRoom || MasterClient == LocalPlayer;
        /// <summary>Milliseconds added to the local clock to give the room's server clock.</summary>
        public static long ServerClockOffsetMs { get; set; }
        public static int ServerTimestamp => unchecked((int)(uint)(((long)Math.Round(UnityEngine.Time.unscaledTimeAsDouble * 1000) + ServerClockOffsetMs) & 0xFFFFFFFFL));
        /// <summary>The room's shared clock in seconds; it wraps at 2^32 ms as Photon's does.</summary>
        public static double Time => InRoom ? (uint)ServerTimestamp / 1000.0 : UnityEngine.Time.unscaledTimeAsDouble;
        public static bool CreateRoom(string roomName)
        {
            CurrentRoom = new Room(roomName); LocalPlayer = new Player(1);
            CurrentRoom.Players[1] = LocalPlayer; MasterClient = LocalPlayer; return true;
        }
        public static bool SetMasterClient(Player player) { if (!InRoom || !CurrentRoom.Players.ContainsValue(player)) return false; MasterClient = player; return true; }
        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }
        public static bool IsCallbackTarget(object target) => targets.Contains(target);
        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom && !OfflineMode) return false;
            options = options ?? RaiseEventOptions.Default;
            var ev = new EventData(code, content, LocalPlayer.ActorNumber); SentEvents.Add(ev); SentOptions.Add(options);
            string to = options.TargetActors != null ? "actors " + string.Join(",", options.TargetActors) : options.Receivers.ToString();
            UnityEngine.EngineLoop.Output("[Photon] event " + code + " to " + to + ": " + Describe(content));
            bool self = options.TargetActors != null ? Array.IndexOf(options.TargetActors, LocalPlayer.ActorNumber) >= 0
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (self) ReceiveEvent(ev);
            return true;
        }
        static string Describe(object content) => content is object[] a ? "[" + string.Join(", ", Array.ConvertAll(a, x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture))) + "]" : Convert.ToString(content);
        /// <summary>The network hands an event from a player in the room to this client's callback targets.</summary>
        public static void ReceiveEvent(EventData ev) { foreach (object t in targets.ToArray()) (t as IOnEventCallback)?.OnEvent(ev); }
        /// <summary>Back to a fresh, offline client.</summary>
        public static void Reset() { targets.Clear(); SentEvents.Clear(); SentOptions.Clear(); CurrentRoom = null; MasterClient = null; OfflineMode = false; ServerClockOffsetMs = 0; LocalPlayer = new Player(1); }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;
        public bool IsMine => !PhotonNetwork.InRoom || Owner == null || Owner == PhotonNetwork.LocalPlayer;
        public static PhotonView Find(int viewId)
        {
            foreach (PhotonView v in UnityEngine.Resources.FindObjectsOfTypeAll<PhotonView>()) if (v.ViewID == viewId && v.gameObject.scene.isLoaded) return v;
            return null;
        }
    }
}
