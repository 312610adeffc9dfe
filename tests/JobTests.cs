/*
 * Drives the plug-in through GameTest's shared room with one scenario per job: loading and
 * patching the game, reading the config, registering the worn backpack from a level scene,
 * tracking stashed and picked-up items, unregistering a dropped backpack, theft alerts,
 * linked-backpack warnings, the network guard and notifications. Tests move the fake clock with
 * Time.Pass to reach the plug-in's timed checks. They then read Plugin's static RegisterBackpack,
 * RegisterItem and WarnList, the connection log's messages, or the captured console output.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;

namespace MyBackpackAlert.Tests;

// One test for each job of the plug-in.
public class JobTests : GameTest
{
    [Fact]
    public void Load_PatchesTheGameBindsTheConfigAndHooksScenes()
    {
        // The sorted names of all methods Harmony has patched must match this list exactly, so
        // adding or removing a patch means updating it here.
        Assert.Equal(
            ["BackpackWheel.Choose", "BackpackWheel.TryStash", "Item.Interact", "Item.PutInBackpackRPC", "PhotonNetwork.OnEvent",
             "Player.AddItem", "Player.EmptySlot", "Player.SyncInventoryRPC"],
            Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType!.Name}.{m.Name}").Order());
        // Single throws unless OnEvent carries exactly one prefix, and that prefix must be
        // PreOnEvent.
        Assert.Equal("PreOnEvent", Harmony.GetPatchInfo(AccessTools.Method(typeof(PhotonNetwork), "OnEvent")).Prefixes.Single().PatchMethod.Name);
        // Counts config entries by their " = " separator, so binding a new setting changes the
        // expected 14.
        Assert.Equal(14, File.ReadAllLines(ThePlugin.Config.ConfigFilePath).Count(line => line.Contains(" = ")));
        // LoadLog holds only what was printed while the static constructor added the Plugin
        // component.
        Assert.Contains("Plugin MyBackpackAlert is loaded!", LoadLog);

        // Loading a level scene starts the check coroutine at once; no time has to pass before its
        // start message.
        SceneManager.LoadScene("Level_1");

        Assert.Contains("Backpack check coroutine started.", Log.ToString());
    }

    [Fact]
    public void Config_AValueSetInTheFileIsTheOneRead()
    {
        // The file that the static constructor deleted has been written again, with the General
        // section first.
        Assert.StartsWith("[General]", File.ReadAllText(ThePlugin.Config.ConfigFilePath));
        EnterLevel();
        try
        {
            // SetConfig rewrites the line and reloads, so this shows the reloaded value is the one
            // read: with the alert off, the thief's sync adds no line.
            SetConfig("Enable Backpack Alert", false);
            Sync(Theirs, Rope);
            Assert.Empty(Alerts);
        }
        finally
        {
            // Restored in finally because the plug-in and its file are shared by every test in the
            // run.
            SetConfig("Enable Backpack Alert", true);
        }
    }

    [Fact]
    public void LevelScene_RegistersTheWornBackpackAfter5SecondsAndAirportClearsIt()
    {
        SceneManager.LoadScene("Level_1");
        // Four seconds into the 5 s delay nothing is registered; the extra second below crosses
        // it.
        Time.Pass(4);
        Assert.Null(Plugin.RegisterBackpack);

        Time.Pass(1);

        Assert.Equal(TheBackpack.data.guid, Plugin.RegisterBackpack);
        // Keys follow slot order: Rope in slot 0, then Lantern in slot 1.
        Assert.Equal([Rope.data.guid, Lantern.data.guid], Plugin.RegisterItem.Keys);

        // Leaving for a non-level scene empties both registers and stops the coroutine.
        SceneManager.LoadScene("Title");

        Assert.Null(Plugin.RegisterBackpack);
        Assert.Empty(Plugin.RegisterItem);
        Assert.Contains("Backpack check coroutine stopped.", Log.ToString());
    }

    [Fact]
    public void WearBackpack_RegistersItAndItsItems()
    {
        // FannyPackWith puts Rope in slot 2, so the register must map Rope's guid to 2.
        Backpack fanny = FannyPackWith(Rope);

        // Choosing to wear registers at once, without the 5 s check, and records the fanny type in
        // isFanny.
        ChooseToWear(fanny);

        Assert.Equal(fanny.data.guid, Plugin.RegisterBackpack);
        Assert.True(Plugin.isFanny);
        Assert.Equal([Rope.data.guid], Plugin.RegisterItem.Keys);
        Assert.Equal(2, Plugin.RegisterItem[Rope.data.guid]);
    }

    [Fact]
    public void TrackItems_StashingAndPuttingInRegisterPickingUpUnregisters()
    {
        EnterLevel();
        BackpackWheel wheel = new GameObject("BackpackWheel").AddComponent<BackpackWheel>();
        Item compass = Item.Spawn<Item>("Compass", 12);
        Item flare = Item.Spawn<Item>("Flare", 13);

        // Stashing through the equipped reference and through a ground reference to the same
        // backpack both register the held item under the chosen slot.
        wheel.backpack = BackpackReference.GetFromEquippedBackpack(Yours);
        Yours.data.currentItem = compass;
        wheel.TryStash(2);
        wheel.backpack = OnGround(TheBackpack);
        Yours.data.currentItem = flare;
        wheel.TryStash(3);
        Assert.Equal(2, Plugin.RegisterItem[compass.data.guid]);
        Assert.Equal(3, Plugin.RegisterItem[flare.data.guid]);

        Item mushroom = Item.Spawn<Item>("Mushroom", 14);
        // Slot 3 already held the flare, so putting the mushroom there also drops the flare from
        // the register.
        mushroom.PutInBackpackRPC(3, BackpackReference.GetFromEquippedBackpack(Yours));
        Assert.Equal(3, Plugin.RegisterItem[mushroom.data.guid]);
        Assert.False(Plugin.RegisterItem.ContainsKey(flare.data.guid));

        // Picking up Rope by interacting with it removes it from the register.
        Rope.Interact(Yours);

        Assert.False(Plugin.RegisterItem.ContainsKey(Rope.data.guid));
    }

    [Fact]
    public void DropBackpack_UnregistersIt30SecondsLater()
    {
        EnterLevel();

        // Gives the thief something in slot 0 so that their drop has data; only your own drop
        // below must start the countdown.
        Theirs.player.itemSlots[0].data = Item.Spawn<Item>("Compass", 12).data;
        Theirs.player.EmptySlot(Optionable<byte>.Some(0)); // the other player drops their compass
        // Emptying slot 3 drops your backpack and starts a 30 s countdown.
        Yours.player.EmptySlot(Optionable<byte>.Some(3));
        // At 19 s the backpack is still registered; 11 s more reach 30 s even though the thief
        // left meanwhile.
        Time.Pass(19);
        Assert.Equal(TheBackpack.data.guid, Plugin.RegisterBackpack);
        Object.Destroy(Theirs.player.gameObject); // the other player leaves the room
        Time.Pass(11);

        Assert.Null(Plugin.RegisterBackpack);
        Assert.Empty(Plugin.RegisterItem);
    }

    [Fact]
    public void TheftOnSync_AlertsForAnItemInTheTemporarySlotOrASlot()
    {
        EnterLevel();

        // Lantern goes into a normal slot and Rope into the temporary slot; both come from your
        // backpack, so each sync gives one alert, in order.
        Sync(Theirs, Lantern);
        Sync(Theirs, Rope, inTempSlot: true);

        Assert.Equal(["Thief has taken the Lantern from your backpack!", "Thief has taken the Rope from your backpack!"], Alerts);
        // The raw line is white, the name #FF6B6B and the item #00FFFF; Alerts strips these tags.
        Assert.Equal("<color=#FFFFFF><color=#FF6B6B>Thief</color> has taken the <color=#00FFFF>Lantern</color> from your backpack!</color>", ConnectionLog.messages[0]);
        // The join sound plays once per alert.
        Assert.Equal(2, ConnectionLog.sfxJoin.timesPlayed);
    }

    [Fact]
    public void TheftAsMaster_AlertsWhenAnotherPlayerAddsYourItem()
    {
        EnterLevel();

        // While you are master, the thief adding your Rope alerts; after mastership passes to
        // them, adding your Lantern does not.
        Theirs.player.AddItem(Rope.itemID, Rope.data, out _);
        PhotonNetwork.CurrentRoom.MasterClientId = Thief.ActorNumber;
        Theirs.player.AddItem(Lantern.itemID, Lantern.data, out _);

        Assert.Equal(["Thief has taken the Rope from your backpack!"], Alerts);
    }

    [Fact]
    public void LinkedBackpack_AlertsOnceWarnsTheftsAndEndsWhenTheyDiffer()
    {
        // The thief wears a second backpack that also holds your Lantern, which the periodic check
        // counts as linked to yours.
        Backpack theirBackpack = Item.Spawn<Backpack>("Backpack", 6);
        Put(theirBackpack, 0, Lantern);
        Wear(Theirs, theirBackpack);
        EnterLevel();

        // 40 s lets registration and later checks run; the two lines appear once, not once per
        // check.
        Time.Pass(40);
        Assert.Equal(["Duplicate BackpackReference Detected!", "Thief has a \"linked\" backpack with yours!"], Alerts);
        Assert.Contains(Theirs.player, Plugin.WarnList);

        // A thief on WarnList gets the same-reference warning as the third line when syncing your
        // Rope.
        Sync(Theirs, Rope);
        Assert.Equal("Thief has a backpack with the same BackpackReference as yours!", Alerts[2]);

        // A compass that your backpack lacks makes the contents differ, and the next check within
        // 20 s takes the thief off WarnList.
        Put(theirBackpack, 1, Item.Spawn<Item>("Compass", 12));
        Time.Pass(20);
        Assert.DoesNotContain(Theirs.player, Plugin.WarnList);
    }

    [Fact]
    public void NetworkGuard_AlertsOnAndBlocksMaliciousEvents()
    {
        // The thief, not master, instantiates BeeSwarm, destroys your character and player object,
        // requests your character, then hands its ownership to themself.
        int yourView = ViewOf(Yours);
        Send(202, new Hashtable { [(byte)0] = "0_Items/BeeSwarm" }, Thief.ActorNumber);
        Send(204, new Hashtable { [(byte)0] = yourView }, Thief.ActorNumber);
        Send(204, new Hashtable { [(byte)0] = ViewOf(Yours.player) }, Thief.ActorNumber);
        Send(209, new[] { yourView }, Thief.ActorNumber);
        Send(210, new[] { yourView, Thief.ActorNumber }, Thief.ActorNumber);

        Assert.Equal(
            ["[Instantiate] Thief : [ BeeSwarm ]",
             "[CHARACTER DESTROY (204)] Thief tried to destroy You's character!",
             "[PLAYER DESTROY (204)] Thief tried to destroy You's player object!",
             "[OWNERSHIP REQUEST (209)] Thief requested ownership of You's character!",
             "[OWNERSHIP THEFT (210)] Thief tried to steal ownership of You's character!"],
            Alerts);
        // The console line carries the sender's actor number, 2, and the prefab name without its
        // folder.
        Assert.Contains("Dangerous instantiation: 2 | BeeSwarm", Log.ToString());
        // The events were blocked: your player object still exists and your character is still
        // owned by actor 1.
        Assert.NotNull(PhotonView.Find(ViewOf(Yours.player)));
        Assert.Equal(You.ActorNumber, PhotonView.Find(yourView).OwnerActorNr);
    }

    [Fact]
    public void Notifications_NoConnectionLogShowsNothingAndFailsNothing_NamesLoseTheirTags()
    {
        // Tags in the thief's name must not survive into the message; only the plug-in's own
        // colours do.
        Theirs.characterName = "<b>Thief</b>";
        Backpack theirBackpack = Item.Spawn<Backpack>("Backpack", 6);
        Put(theirBackpack, 0, Rope);
        Wear(Theirs, theirBackpack);
        ChooseToWear(TheBackpack);
        // Index 1 because the duplicate-reference line comes first; the linked line is yellow.
        Assert.Equal("<color=#FFFF00><color=#FF6B6B>Thief</color> has a \"linked\" backpack with yours!</color>", ConnectionLog.messages[1]);

        // With the log destroyed, a theft sync adds no message and prints nothing containing
        // "Error".
        Object.Destroy(ConnectionLog.gameObject);
        Sync(Theirs, Rope);

        Assert.Equal(2, ConnectionLog.messages.Count);
        Assert.DoesNotContain("Error", Log.ToString());
    }

    [Fact]
    public void CheckBackpack_RegistersTheWornBackpackAfter5Seconds()
    {
        // Starting the coroutine directly, without a scene load, keeps the same 5 s delay.
        ThePlugin.StartCoroutine(Plugin.CheckBackpack());
        Time.Pass(4);
        Assert.Null(Plugin.RegisterBackpack);

        Time.Pass(1);

        Assert.Equal(TheBackpack.data.guid, Plugin.RegisterBackpack);
        Assert.Equal([Rope.data.guid, Lantern.data.guid], Plugin.RegisterItem.Keys);
    }
}
