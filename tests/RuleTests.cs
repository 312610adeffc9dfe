/*
 * Checks the rules that the plug-in's jobs rest on, in the same room as JobTests. They cover the
 * per-player limit on theft alerts, the fannypack wording and when a sync stays silent. They also
 * cover which network events pass untouched, how config switches turn the guard off, and how the
 * periodic backpack check behaves while passed out, on a new backpack or after picking a dropped
 * one up.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace MyBackpackAlert.Tests;

// The rules that the jobs rest on.
public class RuleTests : GameTest
{
    [Fact]
    public void TheftAlerts_AtMostFiveAPlayerIn20Seconds()
    {
        EnterLevel();

        // Six syncs in a row give five alerts; after 20 s the window resets, so one more sync
        // makes six.
        for (int i = 0; i < 6; i++)
            Sync(Theirs, Rope);
        Assert.Equal(5, Alerts.Count);
        Time.Pass(20);
        Sync(Theirs, Rope);

        Assert.Equal(6, Alerts.Count);
    }

    [Fact]
    public void TheftAlert_SaysFannypackForAFannyPack()
    {
        ChooseToWear(FannyPackWith(Rope));

        Sync(Theirs, Rope);

        Assert.Equal(["Thief has taken the Rope from your fannypack!"], Alerts);
    }

    [Fact]
    public void TheftOnSync_SilentForYourselfOrWithoutARegisteredBackpack_EmptyDataIsLogged()
    {
        // No backpack is registered before a level, so this sync is silent.
        Sync(Theirs, Rope);
        EnterLevel();
        // Your own sync never alerts.
        Sync(Yours, Rope);
        // An empty array is only logged, not alerted.
        Theirs.player.SyncInventoryRPC([], false);

        Assert.Empty(Alerts);
        Assert.Contains("Data is null or empty", Log.ToString());
    }

    [Fact]
    public void EventsFromTheMasterClient_Pass()
    {
        // With the thief as master, the BeeSwarm instantiation, the ownership transfer and the
        // destroy all go through without an alert.
        PhotonNetwork.CurrentRoom.MasterClientId = Thief.ActorNumber;
        int yourView = ViewOf(Yours);

        Send(202, new Hashtable { [(byte)0] = "0_Items/BeeSwarm" }, Thief.ActorNumber);
        Send(210, new[] { yourView, Thief.ActorNumber }, Thief.ActorNumber);
        Assert.Equal(Thief.ActorNumber, PhotonView.Find(yourView).OwnerActorNr);
        Send(204, new Hashtable { [(byte)0] = yourView }, Thief.ActorNumber);

        Assert.Null(PhotonView.Find(yourView));
        Assert.Empty(Alerts);
    }

    [Fact]
    public void HarmlessEvents_PassSilently()
    {
        // Requesting your own character and instantiating an ordinary item raise nothing.
        Send(209, new[] { ViewOf(Theirs) }, Thief.ActorNumber);
        Send(202, new Hashtable { [(byte)0] = "0_Items/Rope" }, Thief.ActorNumber);

        Assert.Empty(Alerts);
        Assert.DoesNotContain("Dangerous instantiation", Log.ToString());
    }

    [Fact]
    public void AlertsTurnedOffInTheConfig_LetEventsThroughSilently()
    {
        int yourView = ViewOf(Yours);
        try
        {
            // With both alerts off, the destroy goes through and nothing is shown; finally
            // restores the shared defaults.
            SetConfig("Enable Ownership Alert", false);
            SetConfig("Enable Instantiate Alert", false);
            Send(202, new Hashtable { [(byte)0] = "0_Items/BeeSwarm" }, Thief.ActorNumber);
            Send(204, new Hashtable { [(byte)0] = yourView }, Thief.ActorNumber);
        }
        finally
        {
            SetConfig("Enable Ownership Alert", true);
            SetConfig("Enable Instantiate Alert", true);
        }

        Assert.Null(PhotonView.Find(yourView));
        Assert.Empty(Alerts);
    }

    [Fact]
    public void PeriodicCheck_SkipsWhilePassedOut()
    {
        // Set before entering so the 5 s registration finds you passed out and skips.
        Yours.data.passedOut = true;

        EnterLevel();

        Assert.Null(Plugin.RegisterBackpack);
    }

    [Fact]
    public void PeriodicCheck_ReRegistersOnAMismatch()
    {
        EnterLevel();
        Backpack another = Item.Spawn<Backpack>("Backpack", 6);
        Item compass = Item.Spawn<Item>("Compass", 12);
        Put(another, 0, compass);
        Wear(Yours, another);

        // Within 20 s the check sees the worn backpack differs and replaces both registers with
        // the new backpack and its compass.
        Time.Pass(20);

        Assert.Equal(another.data.guid, Plugin.RegisterBackpack);
        Assert.Equal([compass.data.guid], Plugin.RegisterItem.Keys);
    }

    [Fact]
    public void DroppedBackpack_StaysRegisteredWhenWornAgainFirst()
    {
        EnterLevel();
        Yours.player.EmptySlot(Optionable<byte>.Some(3));

        // Wearing it again before the 30 s countdown ends keeps it and its two items registered.
        ChooseToWear(TheBackpack);
        Time.Pass(30);

        Assert.Equal(TheBackpack.data.guid, Plugin.RegisterBackpack);
        Assert.Equal(2, Plugin.RegisterItem.Count);
    }
}
