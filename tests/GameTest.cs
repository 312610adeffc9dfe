using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using MyBackpackAlert;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;
using Zorro.Core.Serizalization;

// Harmony's patches and the plug-in's state are process-wide: one plug-in for the run, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyBackpackAlert.Tests;

// Each test plays in a room where you (the master client) wear a backpack holding a rope and a lantern,
// beside a thief who is not master.
public abstract class GameTest : IDisposable
{
    protected static readonly string LoadLog;
    protected static readonly Plugin ThePlugin;

    static GameTest()
    {
        // Deleting the file before the plug-in loads makes it write every setting with its
        // default, which the entry count and SetConfig rely on.
        string config = Path.Combine("BepInEx", "config", Plugin.Id + ".cfg");
        if (File.Exists(config))
            File.Delete(config);
        // Console output is captured only while the plug-in loads, so LoadLog holds its load
        // message and nothing from any test.
        StringWriter capture = new();
        Console.SetOut(capture);
        // Created once for the whole run: every test shares this plug-in and its static registers.
        ThePlugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        LoadLog = capture.ToString();
    }

    protected readonly StringWriter Log = new();
    protected readonly PlayerConnectionLog ConnectionLog;
    protected readonly Photon.Realtime.Player You = new(1, "You");
    protected readonly Photon.Realtime.Player Thief = new(2, "Thief");
    protected readonly Character Yours;
    protected readonly Character Theirs;
    protected readonly Backpack TheBackpack = Item.Spawn<Backpack>("Backpack", 6);
    protected readonly Item Rope = Item.Spawn<Item>("Rope", 10);
    protected readonly Item Lantern = Item.Spawn<Item>("Lantern", 11);

    protected GameTest()
    {
        // Each test gets its own console capture, so Log holds only that test's output.
        Console.SetOut(Log);
        SceneManager.LoadScene("Airport");
        // You are master client; tests that need another master change MasterClientId themselves.
        PhotonNetwork.CurrentRoom = new Photon.Realtime.Room { MasterClientId = You.ActorNumber };
        PhotonNetwork.CurrentRoom.Players[You.ActorNumber] = You;
        PhotonNetwork.CurrentRoom.Players[Thief.ActorNumber] = Thief;
        PhotonNetwork.LocalPlayer = You;
        ConnectionLog = new GameObject("PlayerConnectionLog").AddComponent<PlayerConnectionLog>();
        // Marking your character as local is what lets the plug-in tell your inventory from the
        // thief's.
        Character.localCharacter = Yours = Character.Spawn(You);
        Theirs = Character.Spawn(Thief);
        Put(TheBackpack, 0, Rope);
        Put(TheBackpack, 1, Lantern);
        Wear(Yours, TheBackpack);
    }

    public void Dispose()
    {
        // Both the character and its player object are destroyed, so the next test's room holds
        // only its own players.
        foreach (Character character in new[] { Yours, Theirs })
        {
            UnityEngine.Object.Destroy(character.gameObject);
            UnityEngine.Object.Destroy(character.player.gameObject);
        }
        UnityEngine.Object.Destroy(ConnectionLog.gameObject);
    }

    // The connection log's lines without their colour tags.
    protected List<string> Alerts => ConnectionLog.messages.Select(Plugin.RemoveTags).ToList();

    // A level loads and its check registers the backpack you wear after 5 s.
    protected static void EnterLevel()
    {
        SceneManager.LoadScene("Level_1");
        Time.Pass(5);
    }

    protected static void Put(Backpack backpack, int slot, Item item)
    {
        ItemSlot itemSlot = backpack.GetData<BackpackData>(DataEntryKey.BackpackData).itemSlots[slot];
        itemSlot.prefab = item;
        itemSlot.data = item.data;
    }

    protected static void Wear(Character character, Backpack backpack)
    {
        character.player.backpackSlot.prefab = backpack;
        character.player.backpackSlot.data = backpack.data;
    }

    // A fanny pack on the ground holding the item in its slot 2.
    protected static Backpack FannyPackWith(Item item)
    {
        Backpack fanny = Item.Spawn<Backpack>("FannyPack", 7);
        fanny.backpackType = BackpackSlot.BackpackType.Fanny;
        Put(fanny, 2, item);
        return fanny;
    }

    /// <summary>
    /// A backpack reached through its PhotonView rather than through a wearer, as for one lying on
    /// the ground.
    /// </summary>
    protected static BackpackReference OnGround(Backpack backpack) => new() { view = backpack.GetComponent<PhotonView>() };

    // You choose to wear the backpack on the backpack wheel.
    protected static void ChooseToWear(Backpack backpack)
    {
        BackpackWheel wheel = new GameObject("BackpackWheel").AddComponent<BackpackWheel>();
        // isBackpackWear makes Choose take the slice as wearing the backpack rather than stashing
        // into it.
        wheel.chosenSlice = Optionable<BackpackWheelSlice>.Some(new BackpackWheelSlice { isBackpackWear = true, backpackReference = OnGround(backpack) });
        wheel.Choose();
    }

    // A client syncs its player's inventory with the item in a slot, or in the temporary slot.
    protected static void Sync(Character character, Item item, bool inTempSlot = false)
    {
        Player player = character.player;
        ItemSlot slot = inTempSlot ? player.tempFullSlot : player.itemSlots[0];
        slot.prefab = item;
        slot.data = item.data;
        // The whole inventory is sent, so the patched SyncInventoryRPC sees every slot, not just
        // the changed one.
        player.SyncInventoryRPC(IBinarySerializable.ToManagedArray(new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot)), false);
    }

    protected static void Send(byte code, object customData, int sender)
    {
        EventData photonEvent = new() { Code = code, Sender = sender };
        // PhotonNetwork.Receive reads the event's custom data from parameter 245.
        photonEvent.Parameters[245] = customData;
        PhotonNetwork.Receive(photonEvent);
    }

    protected static int ViewOf(MonoBehaviour behaviour) => behaviour.GetComponent<PhotonView>().ViewID;

    protected static void SetConfig(string key, bool value)
    {
        string path = ThePlugin.Config.ConfigFilePath;
        // Multiline anchors each match to a line start, so only the setting's own line changes,
        // e.g. "Enable Backpack Alert = true" becomes "= false"; a missing key leaves the file
        // unchanged.
        string text = Regex.Replace(File.ReadAllText(path), $@"^{Regex.Escape(key)} = \w+", $"{key} = {(value ? "true" : "false")}", RegexOptions.Multiline);
        File.WriteAllText(path, text);
        // Reload makes the plug-in read the rewritten value at once.
        ThePlugin.Config.Reload();
    }
}
