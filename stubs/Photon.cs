/*
 * Stand-in for Photon, the network library, which is not rebuilt here: a loopback room in which
 * every player's machine runs in this one process and shares its scene. An event is handed at once
 * to every callback target, as the receivers' role: the host for MasterClient, the other side from
 * the sender for Others.
 */
using ExitGames.Client.Photon;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others = 0, MasterClient = 2 }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<IOnEventCallback> Targets = new List<IOnEventCallback>();
        private static int lastViewId = 1000;

        /// <summary>Set by the host: whether this machine is in a room, and whether it is the master client.</summary>
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        public static void AddCallbackTarget(object target)
        {
            if (target is IOnEventCallback callback)
            {
                Targets.Add(callback);
            }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            bool sender = IsMasterClient;
            IsMasterClient = raiseEventOptions.Receivers == ReceiverGroup.MasterClient || !sender;
            try
            {
                foreach (IOnEventCallback target in Targets.ToList())
                {
                    target.OnEvent(new EventData { Code = eventCode, CustomData = eventContent });
                }
            }
            finally
            {
                IsMasterClient = sender;
            }
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject created = Object.Instantiate(Resources.Load<GameObject>(prefabName), position, rotation);
            foreach (PhotonView view in created.GetComponentsInChildren<PhotonView>())
            {
                view.ViewID = ++lastViewId;
            }
            return created;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        public static PhotonView Find(int viewID) =>
            Object.FindObjectsOfType<PhotonView>().FirstOrDefault(view => view.ViewID == viewID);
    }
}
