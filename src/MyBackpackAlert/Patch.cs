/*
 * Tracks the backpack picked through the backpack wheel and its contents, and alerts when another
 * player's inventory holds one of those items. State is shared on Plugin: RegisterBackpack is the
 * chosen backpack's guid, isFanny marks a fanny pack, and RegisterItem maps item guids to slot
 * indexes. ChoosePatch fills this state, PutInBackpackRPCPatch and TryStashPatch update the map,
 * and InteractPatch removes entries. EmptySlotPatch clears everything after a delay unless the
 * backpack is chosen again first. SyncInventoryRPC_Patch and AddItemPatch compare other
 * inventories against RegisterItem and rate-limit their alerts per player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace MyBackpackAlert;

internal class Patch
{
    /// <summary>
    /// Returns the item's name, "Unknown" when the found item's name is null, or "Not Found" when
    /// the ID has no database entry.
    /// </summary>
    public static string GetItemName(ushort itemID)
    {
        if (ItemDatabase.TryGetItem(itemID, out Item item))
        {
            return item.name ?? "Unknown";
        }

        return "Not Found";
    }

    [HarmonyPatch(typeof(Player))]
    [HarmonyPatch("SyncInventoryRPC")]
    public class SyncInventoryRPC_Patch
    {
        /// <summary>
        /// Keeps timestamps of recent alerts per remote player. An entry is created on a player's
        /// first alert and is never removed in this class.
        /// </summary>
        private static Dictionary<Player, Queue<float>> NotificationTimes =
            new Dictionary<Player, Queue<float>>();

        /// <summary>
        /// Together these allow at most five alerts per player in any 20-second window.
        /// </summary>
        private static int MaxNotifications = 5;
        private static float NotificationTimeWindow = 20f; // seconds

        [HarmonyPostfix]
        public static void Postfix(Player __instance, byte[] data, bool forceSync)
        {
            // Runs after a player's inventory sync and alerts for each synced item whose guid is
            // in RegisterItem.
            if (!Plugin.EnableBackpackAlert.Value)
            {
                return;
            }

            try
            {
                // Syncs for the local character are skipped, so items moving within our own
                // inventory never raise alerts.
                if (__instance.character == Character.localCharacter)
                {
                    return;
                }

                // Until a backpack is chosen there is nothing to match, so the data is not even
                // deserialized.
                if (Plugin.RegisterBackpack == null)
                {
                    return;
                }

                // Strips the "Player: " prefix from the object name to get a display name.
                string playerName = __instance.name.Replace("Player: ", "");
                if (data != null && data.Length > 0)
                {
                    InventorySyncData inventorySyncData =
                        IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
                    // The temp slot is checked first. A match there alerts and returns, so the
                    // regular slots are not scanned in that sync.
                    if (inventorySyncData.tempSlot.ItemID != 65535 && inventorySyncData.tempSlot.Data != null)
                    {
                        string itemTemp = GetItemName(inventorySyncData.tempSlot.ItemID);
                        if (Plugin.RegisterItem.ContainsKey(inventorySyncData.tempSlot.Data.guid))
                        {
                            // A refused alert returns immediately and skips any remaining slots.
                            if (!CanShowNotification(__instance))
                                return;
                            // Players in WarnList get an extra yellow warning before the theft
                            // alert. Both messages together count as one entry against the rate
                            // limit.
                            if (Plugin.WarnList.Contains(__instance))
                            {
                                Plugin.Notification(
                                    $"{Plugin.AddColor(playerName, "FF6B6B")} has a backpack with the same BackpackReference as yours!",
                                    color: "FFFF00",
                                    isFromMaster: false
                                );
                            }

                            // isFanny only switches the wording between backpack and fannypack.
                            if (!Plugin.isFanny)
                                Plugin.Notification(
                                    $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemTemp, "00FFFF")} from your backpack!",
                                    color: "FFFFFF",
                                    isFromMaster: true
                                );
                            else
                                Plugin.Notification(
                                    $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemTemp, "00FFFF")} from your fannypack!",
                                    color: "FFFFFF",
                                    isFromMaster: true
                                );
                            return;
                        }
                    }

                    // Unlike the temp slot, every matching regular slot alerts, and each match
                    // uses one rate-limit entry.
                    for (int i = 0; i < inventorySyncData.slots.Length; i++)
                    {
                        InventorySyncData.SlotData slotData = inventorySyncData.slots[i];
                        // Slots whose ItemID is 65535 are skipped before any name lookup.
                        if (slotData.ItemID != 65535)
                        {
                            string itemSlot = GetItemName(slotData.ItemID);

                            if (slotData.Data != null && Plugin.RegisterItem.ContainsKey(slotData.Data.guid))
                            {
                                if (!CanShowNotification(__instance))
                                    return;
                                if (Plugin.WarnList.Contains(__instance))
                                {
                                    Plugin.Notification(
                                        $"{Plugin.AddColor(playerName, "FF6B6B")} has a backpack with the same BackpackReference as yours!",
                                        color: "FFFF00",
                                        isFromMaster: false
                                    );
                                }

                                if (!Plugin.isFanny)
                                    Plugin.Notification(
                                        $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemSlot, "00FFFF")} from your backpack!",
                                        color: "FFFFFF",
                                        isFromMaster: true
                                    );
                                else
                                    Plugin.Notification(
                                        $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemSlot, "00FFFF")} from your fannypack!",
                                        color: "FFFFFF",
                                        isFromMaster: true
                                    );
                            }
                        }
                    }
                }
                else
                {
                    Plugin.Log.LogMessage("Data is null or empty");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Error in SyncInventoryRPC_Patch: {ex}");
            }
        }

        /// <summary>
        /// A sliding-window limiter: it drops timestamps at least NotificationTimeWindow old, then
        /// records and admits the call if fewer than MaxNotifications remain. Example: alerts at
        /// t=0,1,2,3,4 fill the queue. A call at t=10 is refused and not recorded. At t=20 the t=0
        /// entry expires (20−0 ≥ 20), so that call is admitted.
        /// </summary>
        private static bool CanShowNotification(Player player)
        {
            // Time.time is scaled game time in seconds, so changes to the time scale stretch or
            // shrink the window.
            float currentTime = Time.time;

            if (!NotificationTimes.ContainsKey(player))
            {
                NotificationTimes[player] = new Queue<float>();
            }

            Queue<float> times = NotificationTimes[player];

            // Remove old timestamps outside the time window
            while (times.Count > 0 && (currentTime - times.Peek()) >= NotificationTimeWindow)
            {
                times.Dequeue();
            }

            // Check if we can show more notifications
            if (times.Count < MaxNotifications)
            {
                times.Enqueue(currentTime);
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Item))]
    [HarmonyPatch("Interact")]
    public class InteractPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Item __instance, Character interactor)
        {
            // After Interact runs on an item, its guid leaves RegisterItem, so later inventory
            // syncs carrying it no longer alert. The interactor is not checked.
            if (__instance != null && __instance.data != null)
            {
                Guid itemGuid = __instance.data.guid;
                if (Plugin.RegisterItem.ContainsKey(itemGuid))
                {
                    int index = Plugin.RegisterItem[itemGuid];
                    Plugin.Log.LogMessage($"        Remove Item : [Slot {index}] {__instance.name} | {itemGuid}");
                    Plugin.RegisterItem.Remove(itemGuid);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Item))]
    [HarmonyPatch("PutInBackpackRPC")]
    public class PutInBackpackRPCPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Item __instance, byte slotID, ref BackpackReference backpackReference)
        {
            ItemInstanceData itemInstanceData = backpackReference.GetItemInstanceData();
            Guid backpackGuid = itemInstanceData.guid;
            // Comparing against the nullable RegisterBackpack is false when nothing is registered,
            // so then every backpack is ignored.
            if (backpackGuid == Plugin.RegisterBackpack)
            {
                Plugin.RegisterItem.Clear();
                BackpackData backpackData = backpackReference.GetData();
                for (int i = 0; i < backpackData.itemSlots.Length; i++)
                {
                    if (!backpackData.itemSlots[i].IsEmpty())
                    {
                        Guid itemGuid = backpackData.itemSlots[i].data.guid;
                        // When a guid appears twice, the first slot index is kept.
                        if (!Plugin.RegisterItem.ContainsKey(itemGuid))
                        {
                            Plugin.Log.LogMessage(
                                $"        Add Item : [Slot {i}] {backpackData.itemSlots[i].prefab.name} | {itemGuid}");
                            Plugin.RegisterItem.Add(itemGuid, i);
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(BackpackWheel))]
    [HarmonyPatch("Choose")]
    public class ChoosePatch
    {
        [HarmonyPostfix]
        public static void Postfix(BackpackWheel __instance)
        {
            // Only a chosen slice that wears a backpack and resolves to a Backpack item registers
            // anything.
            if (!__instance.chosenSlice.IsSome) return;
            if (__instance.chosenSlice.Value.isBackpackWear)
            {
                if (__instance.chosenSlice.Value.backpackReference.TryGetBackpackItem(out Backpack backpack))
                {
                    Plugin.Log.LogMessage($"                    Picking up backpack : {backpack.data.guid}");
                    // Replaces any earlier backpack as the one being watched.
                    Plugin.RegisterBackpack = backpack.data.guid;

                    // IF FANNYPACK
                    if (backpack.backpackType == BackpackSlot.BackpackType.Fanny)
                        Plugin.isFanny = true;
                    else
                        Plugin.isFanny = false;

                    Plugin.Log.LogMessage($"                    Clearing backpack item!");
                    // Clearing before the rebuild keeps items from a previously tracked backpack
                    // from lingering in the map.
                    Plugin.RegisterItem.Clear();

                    // Cancel any pending backpack removal since user is picking up same backpack
                    EmptySlotPatch.CancelBackpackRemoval(backpack.data.guid);

                    // Without the cancellation above, a removal scheduled when this same backpack
                    // was emptied from a slot would still find a matching guid when it fires. It
                    // would then wipe the state just rebuilt here.
                    BackpackData backpackData =
                        backpack.GetData<BackpackData>(DataEntryKey.BackpackData);
                    for (int i = 0; i < backpackData.itemSlots.Length; i++)
                    {
                        if (!backpackData.itemSlots[i].IsEmpty())
                        {
                            Guid itemGuid = backpackData.itemSlots[i].data.guid;
                            if (!Plugin.RegisterItem.ContainsKey(itemGuid))
                            {
                                Plugin.Log.LogMessage(
                                    $"        Add Item : [Slot {i}] {backpackData.itemSlots[i].prefab.name} | {itemGuid}");
                                Plugin.RegisterItem.Add(itemGuid, i);
                            }
                        }
                    }

                    Plugin.BackpackReferenceCheck();
                }
            }
        }
    }

    [HarmonyPatch(typeof(BackpackWheel))]
    [HarmonyPatch("TryStash")]
    public class TryStashPatch
    {
        [HarmonyPrefix]
        public static void Prefix(BackpackWheel __instance, byte backpackSlotID)
        {
            Backpack backpack = __instance.backpack.view.GetComponent<Backpack>();
            Guid backpackGuid;

            if (backpack != null)
            {
                if (Plugin.RegisterBackpack != null)
                {
                    backpackGuid = backpack.data.guid;
                    if (backpackGuid == Plugin.RegisterBackpack)
                    {
                        // The recorded item is whatever the local character currently holds.
                        Item _item = Character.localCharacter.data.currentItem;
                        Guid itemGuid = _item.data.guid;
                        // A guid that is already tracked keeps its old slot index.
                        if (!Plugin.RegisterItem.ContainsKey(itemGuid))
                        {
                            Plugin.Log.LogMessage(
                                $"        Add Item : [Slot {backpackSlotID}] {_item.name} | {itemGuid}");
                            Plugin.RegisterItem.Add(itemGuid, backpackSlotID);
                            return;
                        }
                    }
                }
            }
            else
            {
                backpackGuid = __instance.backpack.view.GetComponent<CharacterBackpackHandler>().character.player
                    .backpackSlot.data.guid;
                // Comparing a Guid with a null RegisterBackpack is false, so nothing is added when
                // no backpack is registered.
                if (backpackGuid == Plugin.RegisterBackpack)
                {
                    Item _item = Character.localCharacter.data.currentItem;
                    Guid itemGuid = _item.data.guid;
                    if (!Plugin.RegisterItem.ContainsKey(itemGuid))
                    {
                        Plugin.Log.LogMessage($"        Add Item : [Slot {backpackSlotID}] {_item.name} | {itemGuid}");
                        Plugin.RegisterItem.Add(itemGuid, backpackSlotID);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player))]
    [HarmonyPatch("EmptySlot")]
    public class EmptySlotPatch
    {
        /// <summary>
        /// Set from Plugin.Instance on the first EmptySlot call. CancelPendingRemoval still works
        /// while it is null.
        /// </summary>
        private static MonoBehaviour coroutineRunner;
        /// <summary>
        /// Holds at most one pending removal coroutine per backpack guid. An entry is removed on
        /// cancel or when its coroutine finishes.
        /// </summary>
        private static Dictionary<Guid, Coroutine> pendingRemovals = new Dictionary<Guid, Coroutine>();

        [HarmonyPostfix]
        public static void Postfix(Player __instance, ref Optionable<byte> slot)
        {
            // Initialize coroutine runner once
            if (coroutineRunner == null)
            {
                coroutineRunner = Plugin.Instance; // lives as long as the game, unlike a player who may leave
            }

            // A None slot, a missing item slot, or no registered backpack ends the call.
            if (!slot.IsNone)
            {
                byte slotId = slot.Value;
                ItemSlot itemSlot = __instance.GetItemSlot(slotId);
                if (itemSlot == null)
                {
                    return;
                }

                if (Plugin.RegisterBackpack == null)
                {
                    return;
                }

                // Only emptying the slot that holds the registered backpack schedules a removal.
                // Example: with unregisterTime at 10, emptying it at t=100 clears the state at
                // about t=110 unless ChoosePatch picks it again first.
                if (itemSlot.data.guid == Plugin.RegisterBackpack && Plugin.RegisterBackpack != null)
                {
                    Plugin.Log.LogMessage(
                        $"Backpack dropped: {Plugin.RegisterBackpack}. Will unregister in {Plugin.unregisterTime} seconds.");
                    
                    Guid backpackGuid = Plugin.RegisterBackpack.Value;
                    
                    // Cancel any existing pending removal for this backpack
                    CancelPendingRemoval(backpackGuid);
                    
                    // Start new delayed removal coroutine
                    Coroutine removalCoroutine = coroutineRunner.StartCoroutine(DelayedBackpackRemoval(backpackGuid));
                    // Storing the handle lets a later empty or pick-up stop this coroutine.
                    pendingRemovals[backpackGuid] = removalCoroutine;
                }
            }
        }

        /// <summary>
        /// Cancels the pending backpack removal (called when backpack is taken again)
        /// </summary>
        public static void CancelBackpackRemoval(Guid backpackGuid)
        {
            // Logs only when a removal was actually pending.
            if (CancelPendingRemoval(backpackGuid))
            {
                Plugin.Log.LogMessage($"Cancelled backpack removal for: {backpackGuid}");
            }
        }

        /// <summary>
        /// Cancels a pending removal coroutine
        /// </summary>
        private static bool CancelPendingRemoval(Guid backpackGuid)
        {
            // Returns whether an entry existed. The entry is removed even if no runner is
            // available to stop the coroutine.
            if (pendingRemovals.ContainsKey(backpackGuid))
            {
                if (coroutineRunner != null)
                {
                    coroutineRunner.StopCoroutine(pendingRemovals[backpackGuid]);
                }

                pendingRemovals.Remove(backpackGuid);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delayed backpack removal coroutine - waits for the specified time before removing backpack
        /// </summary>
        private static IEnumerator DelayedBackpackRemoval(Guid backpackGuid)
        {
            // The start time is sampled only to log the real delay, which can run past
            // unregisterTime by up to one frame.
            float startTime = Time.time;
            yield return new WaitForSeconds(Plugin.unregisterTime);
            float actualWaitTime = Time.time - startTime;
            Plugin.Log.LogMessage($"Time passed (actual: {actualWaitTime:F2}s). Unregistering backpack: {backpackGuid}");

            // Only unregister if we're still tracking the same backpack
            if (Plugin.RegisterBackpack != null && Plugin.RegisterBackpack == backpackGuid)
            {
                // Clears all three pieces of shared state together, so the alert patches find
                // nothing to match until a backpack is chosen again.
                Plugin.RegisterBackpack = null;
                Plugin.isFanny = false;
                Plugin.Log.LogMessage($"                    Clearing backpack item!");
                Plugin.RegisterItem.Clear();

                Plugin.Log.LogMessage($"Backpack successfully unregistered");
            }
            else
            {
                Plugin.Log.LogMessage($"Backpack was already changed, skipping unregister");
            }

            // Clean up the pending removal tracking
            pendingRemovals.Remove(backpackGuid);
        }
    }

    [HarmonyPatch(typeof(Player))]
    [HarmonyPatch("AddItem")]
    public class AddItemPatch
    {
        /// <summary>
        /// Separate from the limiter in SyncInventoryRPC_Patch, so each path has its own budget of
        /// five alerts per 20 seconds per player.
        /// </summary>
        private static Dictionary<Player, Queue<float>> NotificationTimes =
            new Dictionary<Player, Queue<float>>();

        private static int MaxNotifications = 5;
        private static float NotificationTimeWindow = 20f; // seconds

        [HarmonyPostfix]
        public static void Postfix(Player __instance, ushort itemID, ItemInstanceData instanceData, bool __result,
            ref ItemSlot slot)
        {
            // Runs after AddItem on another player, only on the master client. It scans that
            // player's live slots instead of a received byte array, using the same matching and
            // alert rules as SyncInventoryRPC_Patch.
            if (!Plugin.EnableBackpackAlert.Value)
            {
                return;
            }

            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (__instance.character == Character.localCharacter)
            {
                return;
            }

            string playerName = __instance.name.Replace("Player: ", "");
            // Builds sync data from the player's current item, backpack and temp slots, so the
            // same slot scan can run without deserializing.
            InventorySyncData inventorySyncData = new InventorySyncData(__instance.itemSlots,
                __instance.backpackSlot, __instance.tempFullSlot);
            // As in the sync patch, a temp-slot match alerts once and returns without scanning the
            // regular slots.
            if (inventorySyncData.tempSlot.ItemID != 65535 && inventorySyncData.tempSlot.Data != null)
            {
                string itemTemp = GetItemName(inventorySyncData.tempSlot.ItemID);
                if (Plugin.RegisterItem.ContainsKey(inventorySyncData.tempSlot.Data.guid))
                {
                    if (!CanShowNotification(__instance))
                        return;
                    if (Plugin.WarnList.Contains(__instance))
                    {
                        Plugin.Notification(
                            $"{Plugin.AddColor(playerName, "FF6B6B")} has a \"linked\" backpack with yours!",
                            color: "FFFF00",
                            isFromMaster: false
                        );
                    }

                    if (!Plugin.isFanny)
                        Plugin.Notification(
                            $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemTemp, "00FFFF")} from your backpack!",
                            color: "FFFFFF",
                            isFromMaster: true
                        );
                    else
                        Plugin.Notification(
                            $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemTemp, "00FFFF")} from your fannypack!",
                            color: "FFFFFF",
                            isFromMaster: true
                        );
                    return;
                }
            }

            for (int i = 0; i < inventorySyncData.slots.Length; i++)
            {
                InventorySyncData.SlotData slotData = inventorySyncData.slots[i];
                if (slotData.ItemID != 65535)
                {
                    string itemSlot = GetItemName(slotData.ItemID);
                    if (slotData.Data != null && Plugin.RegisterItem.ContainsKey(slotData.Data.guid))
                    {
                        // A refusal ends the whole scan, so later matching slots in this call
                        // raise no alert.
                        if (!CanShowNotification(__instance))
                            return;

                        if (Plugin.WarnList.Contains(__instance))
                        {
                            Plugin.Notification(
                                $"{Plugin.AddColor(playerName, "FF6B6B")} has a \"linked\" backpack with yours!",
                                color: "FFFF00",
                                isFromMaster: false
                            );
                        }

                        if (!Plugin.isFanny)
                            Plugin.Notification(
                                $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemSlot, "00FFFF")} from your backpack!",
                                color: "FFFFFF",
                                isFromMaster: true
                            );
                        else
                            Plugin.Notification(
                                $"{Plugin.AddColor(playerName, "FF6B6B")} has taken the {Plugin.AddColor(itemSlot, "00FFFF")} from your fannypack!",
                                color: "FFFFFF",
                                isFromMaster: true
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same sliding-window rule as the other limiter, but to this class's own
        /// timestamp map.
        /// </summary>
        private static bool CanShowNotification(Player player)
        {
            float currentTime = Time.time;

            if (!NotificationTimes.ContainsKey(player))
            {
                NotificationTimes[player] = new Queue<float>();
            }

            Queue<float> times = NotificationTimes[player];

            // Remove old timestamps outside the time window
            while (times.Count > 0 && (currentTime - times.Peek()) >= NotificationTimeWindow)
            {
                times.Dequeue();
            }

            // Check if we can show more notifications
            if (times.Count < MaxNotifications)
            {
                times.Enqueue(currentTime);
                return true;
            }

            return false;
        }
    }
}
