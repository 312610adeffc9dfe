// The start: does the host's part (BepInEx loading the plug-in, the game's objects and network) on the stand-ins in stubs/.
using ExitGames.Client.Photon;
using MyBackpackAlert;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core.Serizalization;

// BepInEx loads the plug-in.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game: its connection log, a room with you (the master client) and another player.
new GameObject("PlayerConnectionLog").AddComponent<PlayerConnectionLog>();
Photon.Realtime.Player you = new(1, "You");
Photon.Realtime.Player other = new(2, "Other");
PhotonNetwork.CurrentRoom = new Photon.Realtime.Room { MasterClientId = you.ActorNumber };
PhotonNetwork.CurrentRoom.Players[you.ActorNumber] = you;
PhotonNetwork.CurrentRoom.Players[other.ActorNumber] = other;
PhotonNetwork.LocalPlayer = you;
Character.localCharacter = Character.Spawn(you);
Character otherCharacter = Character.Spawn(other);

// You wear a backpack holding a rope and a lantern.
Backpack backpack = Item.Spawn<Backpack>("Backpack", 6);
Item rope = Item.Spawn<Item>("Rope", 10);
Item lantern = Item.Spawn<Item>("Lantern", 11);
BackpackData backpackData = backpack.GetData<BackpackData>(DataEntryKey.BackpackData);
backpackData.itemSlots[0].prefab = rope;
backpackData.itemSlots[0].data = rope.data;
backpackData.itemSlots[1].prefab = lantern;
backpackData.itemSlots[1].data = lantern.data;
Character.localCharacter.player.backpackSlot.prefab = backpack;
Character.localCharacter.player.backpackSlot.data = backpack.data;

// The first level loads; after 5 s the plug-in registers your backpack.
SceneManager.LoadScene("Level_1");
Time.Pass(5);

// The other player's inventory syncs, holding your rope.
Player otherPlayer = otherCharacter.player;
otherPlayer.itemSlots[0].prefab = rope;
otherPlayer.itemSlots[0].data = rope.data;
otherPlayer.SyncInventoryRPC(IBinarySerializable.ToManagedArray(
    new InventorySyncData(otherPlayer.itemSlots, otherPlayer.backpackSlot, otherPlayer.tempFullSlot)), false);

// The other player sends an event destroying your character.
int yourView = Character.localCharacter.GetComponent<PhotonView>().ViewID;
EventData destroy = new() { Code = 204, Sender = other.ActorNumber };
destroy.Parameters[245] = new Hashtable { [(byte)0] = yourView };
PhotonNetwork.Receive(destroy);
System.Console.WriteLine(PhotonView.Find(yourView) != null ? "Your character is still there." : "Your character was destroyed.");
