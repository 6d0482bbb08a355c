/*
 * Plain stand-in for Photon (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun) and its server, in
 * one process. The room, the players and the master are set by the example and tests; Sent keeps every
 * event raised, and Deliver hands an incoming event to the callback targets as the server would.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given keys into the room's properties.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            return true;
        }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public class PhotonView
    {
        public Player Owner;
    }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom;
        public static Player LocalPlayer;
        public static Player MasterClient;
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> Sent = new List<(byte, object, ReceiverGroup)>();
        static readonly List<object> targets = new List<object>();

        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && LocalPlayer == MasterClient;

        public static void AddCallbackTarget(object target) { targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }

        // An event from the actor sender reaches every callback target.
        public static void Deliver(byte code, object content, int sender)
        {
            var e = new EventData { Code = code, CustomData = content, Sender = sender };
            foreach (var t in targets.OfType<IOnEventCallback>().ToList()) t.OnEvent(e);
        }
    }
}
