// Stand-in for Photon PUN, the game's networking: events, players, the room and network views.
// No network: the host builds the room and hands received events to PhotonNetwork.Receive.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public Dictionary<byte, object> Parameters = [];

        public object CustomData => Parameters.TryGetValue(245, out object data) ? data : null;
    }
}

namespace Photon.Realtime
{
    public class Player(int actorNumber, string nickName)
    {
        public int ActorNumber { get; } = actorNumber;
        public string NickName { get; } = nickName;
        public bool IsMasterClient => Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
    }

    public class Room
    {
        public int MasterClientId;
        public readonly Dictionary<int, Player> Players = [];

        public Player GetPlayer(int id) => Players.GetValueOrDefault(id);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Photon.Realtime.Room CurrentRoom;
        public static Photon.Realtime.Player LocalPlayer;

        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer.IsMasterClient;

        public static bool TryGetPlayer(int actorNumber, out Photon.Realtime.Player player)
        {
            player = CurrentRoom?.GetPlayer(actorNumber);
            return player != null;
        }

        // The network handing this client an event that another player sent.
        public static void Receive(ExitGames.Client.Photon.EventData photonEvent) => OnEvent(photonEvent);

        // Destroy (204), ownership request (209) and ownership transfer (210) act on the views.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            switch (photonEvent.Code)
            {
                case 204 when photonEvent.CustomData is ExitGames.Client.Photon.Hashtable destroy:
                    if (PhotonView.Find((int)destroy[(byte)0]) is { } view)
                        Object.Destroy(view.gameObject);
                    break;
                case 209 when photonEvent.CustomData is int[] request && PhotonView.Find(request[0]) is { } requested:
                    requested.OwnerActorNr = photonEvent.Sender;
                    break;
                case 210 when photonEvent.CustomData is int[] transfer && PhotonView.Find(transfer[0]) is { } transferred:
                    transferred.OwnerActorNr = transfer[1];
                    break;
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr;

        public Photon.Realtime.Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public static PhotonView Find(int viewID) =>
            FindAll<PhotonView>().FirstOrDefault(view => view.ViewID == viewID);
    }
}
