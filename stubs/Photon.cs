// Stand-in for Photon PUN's networking: the room and master client flags that a host sets, events
// raised (printed and kept in Sent; no other player is in this process) and events that a host
// delivers as the network would (NetworkingClient.Deliver).
using System;
using System.Collections.Generic;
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
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static bool InRoom, IsMasterClient;
        public static Player MasterClient;
        public static readonly List<(byte code, object content, ReceiverGroup receivers)> Sent = new List<(byte, object, ReceiverGroup)>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            Engine.Print($"event {eventCode} sent to {raiseEventOptions.Receivers}: " +
                         (eventContent is object[] items ? string.Join(", ", items) : eventContent));
            return true;
        }
    }
}
