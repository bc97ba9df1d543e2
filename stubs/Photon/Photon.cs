// A stand-in for Photon (PUN, Realtime, ExitGames): one in-process room. Each client that joins
// gets the next actor number; what one raises is handed to the others' EventReceived at once.
// PhotonNetwork is the local player's client; a teammate is another client in the same room.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    /// <summary>
    /// Photon's ReceiverGroup also has a MasterClient member, which this stub leaves out.
    /// </summary>
    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
    }

    public class Room
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal readonly List<LoadBalancingClient> Clients = new List<LoadBalancingClient>();
        int lastActor;

        public string Name { get; }

        public Room(string name) { Name = name; }

        /// <summary>The clock all the room's clients share, in seconds.</summary>
        public double Time { get { return clock.Elapsed.TotalSeconds; } }

        internal int NextActor() { return ++lastActor; }
    }

    public class LoadBalancingClient
    {
        public Player LocalPlayer { get; } = new Player();
        public Room CurrentRoom { get; private set; }
        public bool InRoom { get { return CurrentRoom != null; } }

        public event Action<EventData> EventReceived;

        /// <summary>
        /// Here the client is in the room, with its actor number, as soon as this returns. Photon's
        /// OpJoinRoom only sends a request, and the room is entered later, when the server answers.
        /// </summary>
        public bool OpJoinRoom(Room room)
        {
            OpLeaveRoom();
            CurrentRoom = room;
            LocalPlayer.ActorNumber = room.NextActor();
            room.Clients.Add(this);
            return true;
        }

        public bool OpLeaveRoom()
        {
            if (CurrentRoom == null) return false;
            CurrentRoom.Clients.Remove(this);
            CurrentRoom = null;
            LocalPlayer.ActorNumber = 0;
            return true;
        }

        public bool OpRaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (CurrentRoom == null) return false;
            var to = options == null ? ReceiverGroup.Others : options.Receivers;
            foreach (var c in CurrentRoom.Clients.ToArray())
            {
                if (c == this && to != ReceiverGroup.All) continue;
                // Each receiver gets its own copy, as if it came over the wire.
                var data = content is object[] a ? (object)a.Clone() : content;
                c.EventReceived?.Invoke(new EventData { Code = code, Sender = LocalPlayer.ActorNumber, CustomData = data });
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; set; } = new LoadBalancingClient();

        public static bool InRoom { get { return NetworkingClient != null && NetworkingClient.InRoom; } }
        public static Player LocalPlayer { get { return NetworkingClient == null ? null : NetworkingClient.LocalPlayer; } }
        public static double Time { get { return InRoom ? NetworkingClient.CurrentRoom.Time : 0d; } }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return NetworkingClient != null && NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
    }
}
