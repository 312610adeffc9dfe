/*
 * Runs as a BepInEx plugin that applies Harmony patches, binds on/off settings for each alert,
 * and, while a level scene is loaded, checks the local player's equipped backpack on a timer. A
 * coroutine started on "Level_" scenes records the backpack's GUID, whether it is a fanny pack,
 * and its items' GUIDs into static fields. It resets those fields when the equipped GUID changes,
 * and they are also cleared on the Airport or Title scene. Each cycle also compares other players'
 * backpack item GUIDs with the local one and posts an in-game notification when another backpack's
 * items are all found in the local backpack. WarnList makes sure each match is reported once.
 * Photon's non-public OnEvent also gets a prefix taken from EventAlert.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;

namespace MyBackpackAlert;

/// <summary>
/// The version in this attribute and the one in the Version property are separate literals, so a
/// version bump has to change both.
/// </summary>
[BepInPlugin(Id, "MyBackpackAlert", "0.1.9")]
public class Plugin : BaseUnityPlugin
{
    // CONFIG
    public static BepInEx.Configuration.ConfigEntry<bool> EnableBackpackAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableBlowgunAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableExplosionAlert = null!;
    /// <summary>
    /// Unlike the alert toggles, this blocking switch defaults to false, so a user has to turn
    /// blocking on.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> BlockExplosion = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableBeeAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableJumpAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableCrouchAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnablePassoutAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableEmoteAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableDropItemAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableRemoveItemAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableOwnershipAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableInstantiateAlert = null!;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableDaggerAlert = null!;
    // CONFIG

    public const string Id = "my.calvarix.MyBackpackAlert";

    /// <summary>
    /// Name and Version repeat the attribute's literals rather than reading them from it.
    /// </summary>
    public static string Name { get { return "MyBackpackAlert"; } }
    public static string Version { get { return "0.1.9"; } }

    /// <summary>
    /// Static so other classes can log through the plugin's source; it is assigned in the
    /// constructor, so it can be used before Awake runs.
    /// </summary>
    public static ManualLogSource Log = null!;

    /// <summary>
    /// Set in Awake and only readable from this assembly.
    /// </summary>
    internal static Plugin Instance { get; private set; } = null!;

    public Plugin()
    {
        // Takes the logger in the constructor rather than in Awake, so Log is ready by the time
        // patching starts.
        Log = base.Logger;
    }

    private void Awake()
    {
        Instance = this;

        // PatchAll applies the attribute-based patches in this assembly, while OnEventPatch adds a
        // prefix by hand because PhotonNetwork.OnEvent is static and non-public and has to be
        // found by reflection.
        Harmony harmony = new Harmony(Id);
        harmony.PatchAll(); 
        OnEventPatch(harmony);

        // Settings are bound only after both patching steps, so every config field stays null from
        // patching until this call returns.
        BindConfig();

        // Hook into sceneLoaded
        SceneManager.sceneLoaded += OnSceneLoaded;
        
        Log.LogMessage($"           Plugin {Name} is loaded!");
    }

    /// <summary>
    /// All entries go in the "General" section, and each key string is the name stored in the
    /// config file, so renaming a key makes a new entry with its default and drops the user's saved
    /// value.
    /// </summary>
    private void BindConfig()
    {
        EnableBackpackAlert = Config.Bind("General", "Enable Backpack Alert", true, "Enable or disable alerts for Backpack.");
        EnableBlowgunAlert = Config.Bind("General", "Enable Blowgun Alert", true, "Enable or disable alerts for Blowgun.");
        EnableExplosionAlert = Config.Bind("General", "Enable Explosion Alert", true, "Enable or disable alerts for Explosion Spawn.");
        BlockExplosion = Config.Bind("General", "Auto block Malicious Explosion", false, "Enable or disable blocking for Malicious Explosion.");
        EnableBeeAlert = Config.Bind("General", "Enable Bee Alert", true, "Enable or disable alerts for Forcing Bee.");
        EnableJumpAlert = Config.Bind("General", "Enable Jump Alert", true, "Enable or disable alerts for Forcing Jump.");
        EnableCrouchAlert = Config.Bind("General", "Enable Crouch Alert", true, "Enable or disable alerts for Forcing Crouch.");
        EnablePassoutAlert = Config.Bind("General", "Enable Pass Out Alert", true, "Enable or disable alerts for Forcing Pass Out.");
        EnableEmoteAlert = Config.Bind("General", "Enable Emote Alert", true, "Enable or disable alerts for Forcing Emote.");
        EnableDropItemAlert = Config.Bind("General", "Enable Drop Item Alert", true, "Enable or disable alerts for Forcing Item Drop.");
        EnableRemoveItemAlert = Config.Bind("General", "Enable Remove Item Alert", true, "Enable or disable alerts for Removing Item.");
        EnableOwnershipAlert = Config.Bind("General", "Enable Ownership Alert", true, "Enable or disable alerts for Ownership Thief.");
        EnableInstantiateAlert = Config.Bind("General", "Enable Instantiate Alert", true, "Enable or disable alerts for Prefab Instantiating.");
        EnableDaggerAlert = Config.Bind("General", "Enable Dagger Alert", true, "Enable or disable alerts for back stabbing.");
    }

        // Detect Airport after loaded
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The match is exact for "Airport" but a substring test for "Level_" and "Title". Any
        // other scene name leaves the coroutine and the registered backpack as they are.
        if (scene.name == "Airport")
        {
            // Stop the backpack check when returning to the lobby
            StopBackpackCheck();

            // Clearing the registration means the first check in the next level treats whatever
            // backpack is equipped as new and rescans its items.
            RegisterBackpack = null;
            isFanny = false;
            RegisterItem.Clear();
        }
        else if (scene.name.Contains("Level_"))
        {
            StartBackpackCheck();
        }
        else if (scene.name.Contains("Title"))
        {
            StopBackpackCheck();
            
            RegisterBackpack = null;
            isFanny = false;
            RegisterItem.Clear();
        }
    }

    public void StartBackpackCheck()
    {
        Log.LogMessage("Backpack check coroutine started.");
        // The handle is kept so that StopBackpackCheck can stop this exact coroutine later.
        backpackCheckCoroutine = StartCoroutine(CheckBackpackRoutine()); // Store the Coroutine instance
    }

    public void StopBackpackCheck()
    {
        // Does nothing when no coroutine is stored, so it is harmless to call on every Airport or
        // Title load.
        if (backpackCheckCoroutine == null) return;

        StopCoroutine(backpackCheckCoroutine);
        backpackCheckCoroutine = null;
        Log.LogMessage("Backpack check coroutine stopped.");
    }

    private Coroutine? backpackCheckCoroutine;

    /// <summary>
    /// Timing example: started at t=0, PerformBackpackCheck runs at 5 s, then both checks run at 25
    /// s, 45 s, 65 s and so on. The duplicate-reference scan therefore first runs 25 s after a
    /// level loads.
    /// </summary>
    private IEnumerator CheckBackpackRoutine()
    {
        yield return new WaitForSeconds(5);
        PerformBackpackCheck();

        while (true)
        {
            yield return new WaitForSeconds(20);
            
            // Unity's overloaded equality treats a destroyed component as null, so this ends the
            // loop after the plugin object is destroyed.
            if (this == null) // Ensures the coroutine stops if the plugin is destroyed
                yield break;
            
            PerformBackpackCheck();
            BackpackReferenceCheck();
        }
    }

    /// <summary>
    /// Registers the equipped backpack's GUID, its type and its item GUIDs, mapped to slot indexes.
    /// It does this only when nothing is registered yet or the equipped GUID differs from the
    /// stored one. A matching GUID leaves RegisterItem unchanged, so items taken out later stay in
    /// it until the backpack changes or the scene resets.
    /// </summary>
    private void PerformBackpackCheck()
    {
        try
        {
            if (Character.localCharacter == null)
            {
                Log.LogMessage("Error: Character.localCharacter is null in PerformBackpackCheck()");
                return;
            }

            if (Character.localCharacter.player == null)
            {
                Log.LogMessage("Error: Character.localCharacter.player is null in PerformBackpackCheck()");
                return;
            }

            if (Character.localCharacter.player.backpackSlot == null)
            {
                Log.LogMessage("Error: backpackSlot is null in PerformBackpackCheck()");
                return;
            }

            // No registration happens while the local character is carried, passed out or dead.
            // The check just waits for a later 20-second cycle.
            if (Character.localCharacter.data.isCarried || Character.localCharacter.data.passedOut || Character.localCharacter.data.fullyPassedOut || Character.localCharacter.data.dead)
                return;

            // No value means nothing is registered since the last Airport or Title reset, or since
            // the plugin started.
            if (!RegisterBackpack.HasValue)
            {
                if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Backpack || Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
                {
                    // Get backpack
                    Guid? currentGUID = Character.localCharacter.player.backpackSlot.data.guid;

                    // Logged at Fatal level even though execution goes on normally.
                    Log.LogFatal($"                    Forceful Backpack Inject! : {currentGUID}");

                    // Clear the items
                    Log.LogMessage($"                    Clearing backpack item!");
                    // Emptied before the new GUID is stored, so item entries from an earlier
                    // backpack never mix with this one's.
                    RegisterItem.Clear();

                    RegisterBackpack = currentGUID;

                    // Determine if Backpack or Fanny Pack;
                    if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
                    {
                        isFanny = true;
                    }
                    else
                    {
                        isFanny = false;
                    }

                    BackpackReference backpackRef = BackpackReference.GetFromEquippedBackpack(Character.localCharacter);
                    // The GUID and type are already recorded when this early return happens, so a
                    // later cycle with the same GUID takes the else branch and does not rescan the
                    // items.
                    if (backpackRef.view == null)
                    {
                        Log.LogMessage("Error: BackpackReference.view is null in PerformBackpackCheck()");
                        return;
                    }

                    BackpackData data = backpackRef.GetData();
                    if (data == null)
                    {
                        Log.LogMessage("Error: BackpackData is null in PerformBackpackCheck()");
                        return;
                    }

                    if (data.itemSlots == null)
                    {
                        Log.LogMessage("Error: itemSlots array is null in PerformBackpackCheck()");
                        return;
                    }

                    // Each item GUID keeps the slot index it was first seen in. If the same GUID
                    // appears in two slots, the lower index wins because ContainsKey skips the
                    // second.
                    for (int i = 0; i < data.itemSlots.Length; i++)
                    {
                        if (!data.itemSlots[i].IsEmpty())
                        {
                            Guid guid = data.itemSlots[i].data.guid;
                            if (!RegisterItem.ContainsKey(guid))
                            {
                                Log.LogMessage($"        Add Item : [Slot {i}] {data.itemSlots[i].prefab.name} | {guid}");
                                RegisterItem.Add(guid, i);
                            }
                        }
                    }
                }
            }
            else
            {
                if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Backpack || Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
                {
                    // Get backpack
                    Guid? currentGUID = Character.localCharacter.player.backpackSlot.data.guid;

                    // A stored GUID that differs from the equipped one counts as a backpack swap:
                    // the registration is rebuilt exactly as in the first branch.
                    if (RegisterBackpack != currentGUID)
                    {
                        Log.LogFatal($"                    Backpack Mismatch! : {RegisterBackpack} != {currentGUID}");
                        
                        Log.LogMessage($"                    Clearing backpack item!");
                        RegisterItem.Clear();

                        RegisterBackpack = currentGUID;

                        // Determine if Backpack or Fanny Pack;
                        if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
                        {
                            isFanny = true;
                        }
                        else
                        {
                            isFanny = false;
                        }

                        BackpackReference backpackRef = BackpackReference.GetFromEquippedBackpack(Character.localCharacter);
                        if (backpackRef.view == null)
                        {
                            Log.LogMessage("Error: BackpackReference.view is null in PerformBackpackCheck()");
                            return;
                        }

                        BackpackData data = backpackRef.GetData();
                        if (data == null)
                        {
                            Log.LogMessage("Error: BackpackData is null in PerformBackpackCheck()");
                            return;
                        }

                        if (data.itemSlots == null)
                        {
                            Log.LogMessage("Error: itemSlots array is null in PerformBackpackCheck()");
                            return;
                        }

                        for (int i = 0; i < data.itemSlots.Length; i++)
                        {
                            if (!data.itemSlots[i].IsEmpty())
                            {
                                Guid guid = data.itemSlots[i].data.guid;
                                if (!RegisterItem.ContainsKey(guid))
                                {
                                    Log.LogMessage($"        Add Item : [Slot {i}] {data.itemSlots[i].prefab.name} | {guid}");
                                    RegisterItem.Add(guid, i);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is caught inside this method, so a failure in one check is logged and
            // the coroutine's loop keeps running.
            Log.LogMessage("Exception in PerformBackpackCheck(): " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    /// <summary>
    /// A one-shot static coroutine, so it needs some MonoBehaviour's StartCoroutine to run. The
    /// wait sits outside the try block because C# forbids yield return inside a try that has a
    /// catch clause; only yield break is used inside it.
    /// </summary>
    public static IEnumerator CheckBackpack()
    {
        yield return new WaitForSeconds(5);
        try
        {
            if (Character.localCharacter == null)
            {
                Log.LogMessage("Error: Character.localCharacter is null in CheckBackpack()");
                yield break;
            }

            if (Character.localCharacter.player == null)
            {
                Log.LogMessage("Error: Character.localCharacter.player is null in CheckBackpack()");
                yield break;
            }

            if (Character.localCharacter.player.backpackSlot == null)
            {
                Log.LogMessage("Error: backpackSlot is null in CheckBackpack()");
                yield break;
            }

            if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Backpack || Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
            {
                // Unlike PerformBackpackCheck, this overwrites the GUID without clearing
                // RegisterItem and without checking for carried or passed-out states, so new item
                // GUIDs are merged into any existing entries.
                RegisterBackpack = Character.localCharacter.player.backpackSlot.data.guid;

                Log.LogMessage($"Picking up backpack: {RegisterBackpack}");

                // Determine if Backpack or Fanny Pack;
                if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
                {
                    isFanny = true;
                }
                else
                {
                    isFanny = false;
                }

                BackpackReference backpackRef = BackpackReference.GetFromEquippedBackpack(Character.localCharacter);
                if (backpackRef.view == null)
                {
                    Log.LogMessage("Error: BackpackReference.view is null in CheckBackpack()");
                    yield break;
                }

                BackpackData data = backpackRef.GetData();
                if (data == null)
                {
                    Log.LogMessage("Error: BackpackData is null in CheckBackpack()");
                    yield break;
                }

                if (data.itemSlots == null)
                {
                    Log.LogMessage("Error: itemSlots array is null in CheckBackpack()");
                    yield break;
                }

                for (int i = 0; i < data.itemSlots.Length; i++)
                {
                    if (!data.itemSlots[i].IsEmpty())
                    {
                        Guid guid = data.itemSlots[i].data.guid;
                        if (!RegisterItem.ContainsKey(guid))
                        {
                            RegisterItem.Add(guid, i);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogMessage("Exception in CheckBackpack(): " + ex.Message + "\n" + ex.StackTrace);
        }
    }
    
    /// <summary>
    /// Null means no backpack is registered. RegisterItem maps each registered item GUID to the
    /// slot index it held when added.
    /// </summary>
    public static Guid? RegisterBackpack = null;
    public static Dictionary<Guid, int> RegisterItem = new Dictionary<Guid, int>();
    public static float unregisterTime = 30f;

    /// <summary>
    /// Drops the message quietly when no PlayerConnectionLog exists in the scene. Otherwise it
    /// calls that type's private AddMessage by reflection on every call. Example: ("Hi", "FF6B6B")
    /// shows "&lt;color=#FF6B6B&gt;Hi&lt;/color&gt;". The color is six hex digits without '#', and
    /// isFromMaster only decides whether the join sound plays.
    /// </summary>
    public static void Notification(string message, string color = "FFFFFF", bool isFromMaster = false)
    {
        PlayerConnectionLog playerConnectionLog = FindFirstObjectByType<PlayerConnectionLog>();
        if (playerConnectionLog == null)
        {
            return;
        }

        string notificationtext = "<color=#"+color+">"+message+"</color>";

        MethodInfo addMessageMethod = typeof(PlayerConnectionLog).GetMethod("AddMessage", BindingFlags.NonPublic | BindingFlags.Instance);

        if (addMessageMethod != null)
        {
            addMessageMethod.Invoke(playerConnectionLog, [notificationtext]);
            if (playerConnectionLog.sfxJoin != null && isFromMaster)
            {   
                playerConnectionLog.sfxJoin.Play();
            }
        }
        else
        {
            Log.LogWarning("AddMessage method not found.");
        }
    }

    /// <summary>
    /// Same rich-text wrapping as Notification, used to color just a player name inside a message
    /// that has its own color.
    /// </summary>
    public static string AddColor(string text, string color)
    {
        return "<color=#"+color+">"+text+"</color>";
    }

    /// <summary>
    /// Strips rich-text tags, then normalizes and trims. Example: " &lt;b&gt;Ann&lt;/b&gt; "
    /// becomes "Ann". The pattern needs at least one character between the brackets, so a bare
    /// "&lt;&gt;" is kept. Null or empty input is returned unchanged.
    /// </summary>
    public static string RemoveTags(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // Match any text inside angle brackets (< >)
        string pattern = "<[^>]+>";

        // Replace with blank and normalize the string
        string result = Regex.Replace(input, pattern, string.Empty, RegexOptions.Compiled);

        // Normalization Form C (NFC) is the standard and handles most cases
        // When converting FORM_D to FORM_C, it can still retain some unknown chars
        return result.Normalize(System.Text.NormalizationForm.FormC).Trim();
    }

    /// <summary>
    /// Players already reported for a linked backpack. An entry is removed only when that player's
    /// items stop matching, and OnSceneLoaded does not clear it, so entries carry over between
    /// levels.
    /// </summary>
    public static HashSet<Player> WarnList = [];

    /// <summary>
    /// Gives "Unknown" when the item exists but has a null name, and "Not Found" when the ID is not
    /// in ItemDatabase.
    /// </summary>
    public static String GetItemName(ushort itemID)
    {
        if (ItemDatabase.TryGetItem(itemID, out var item))
        {
            return item.name ?? "Unknown";
        }

        return "Not Found";
    }

    /// <summary>
    /// True when the registered item is a fanny pack. It is reset together with RegisterBackpack.
    /// </summary>
    public static bool isFanny = false;

    /// <summary>
    /// Gathers the local backpack's item GUIDs, then does the same for each other human player's
    /// backpack. A player is flagged when their non-empty set is wholly contained in the local set.
    /// Example: local {A,B,C} and other {A,B} gives a warning; other {A,D} removes that player from
    /// WarnList. The method returns after the first new warning, so at most one new player is
    /// reported per call and the rest wait for the next 20-second cycle.
    /// </summary>
    public static void BackpackReferenceCheck()
    {
        HashSet<Guid> playerItem = new HashSet<Guid>();
        HashSet<Guid> otherItem = new HashSet<Guid>();

        if (Character.localCharacter == null)
        {
            Log.LogMessage("Error: Character.localCharacter is null in BackpackReferenceCheck()");
            return;
        }

        if (Character.localCharacter.player == null)
        {
            Log.LogMessage("Error: Character.localCharacter.player is null in BackpackReferenceCheck()");
            return;
        }

        if (Character.localCharacter.player.backpackSlot == null)
        {
            Log.LogMessage("Error: backpackSlot is null in BackpackReferenceCheck()");
            return;
        }

        // Player Data
        if (Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Backpack || Character.localCharacter.player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
        {
            BackpackReference backpackRef = BackpackReference.GetFromEquippedBackpack(Character.localCharacter);
            BackpackData? data = backpackRef.GetData();

            Player localPlayer = Character.localCharacter.player;


            // Backpack Slot Check
            if (data == null)
            {
                Log.LogMessage("Error: BackpackData is null in BackpackReferenceCheck()");
                return;
            }

            if (data.itemSlots == null)
            {
                Log.LogMessage("Error: itemSlots array is null in BackpackReferenceCheck()");
                return;
            }

            // Get Player Items into HashSet
            foreach (var slot in data.itemSlots)
            {
                if (slot.IsEmpty() == false)
                {
                    playerItem.Add(slot.data.guid);
                }
            }

            // Continue if Item found
            if (playerItem.Count == 0) {
                // An empty local backpack cannot contain another backpack's items, because a match
                // also needs at least one item on the other side.
                return;
            }


            // Compare with other present items
            foreach (Character other in Character.AllCharacters)
            {
                // Check invalid
                if (other == null || other.IsLocal || other.isScoutmaster || other.isZombie || other.isBot || other.player == null)
                {
                    continue;
                }

                // Local, scoutmaster, zombie and bot characters, and those without a player, are
                // skipped before this point.
                Player player = other.player;

                // A second guard that compares Player objects, in case another Character maps to
                // the local player.
                if (player == localPlayer) {
                    continue;
                }

                // Player Data
                if (player.backpackSlot == null)
                {
                    continue;
                }

                if (player.backpackSlot.backpackType == BackpackSlot.BackpackType.Backpack || player.backpackSlot.backpackType == BackpackSlot.BackpackType.Fanny)
                {
                    // One set is reused across players, so it is emptied before each player's
                    // items are collected.
                    otherItem.Clear();
                    BackpackReference otherBackpackRef = BackpackReference.GetFromEquippedBackpack(other);
                    BackpackData? otherData = otherBackpackRef.GetData();

                    // Tags are stripped so the name shows as plain text before it is recolored in
                    // the notification.
                    string charname = RemoveTags(other.characterName);
                    // Backpack Slot Check
                    if (otherData != null)
                    {
                        if (otherData.itemSlots == null)
                        {
                            continue;
                        }

                        // Get Player Items into HashSet
                        foreach (var slot in otherData.itemSlots)
                        {
                            if (slot.IsEmpty() == false)
                            {
                                Guid item = slot.data.guid;
                                otherItem.Add(item);
                            }
                        }

                        // Compare HashSets
                        if (otherItem.Count != 0) {
                            // An empty backpack on the other player is neither reported nor
                            // removed from WarnList, so its warning state stays as it was.
                            if (playerItem.IsSupersetOf(otherItem))
                            {
                                // An already-warned player is skipped until a cycle finds their
                                // items no longer contained, which removes them below.
                                if (WarnList.Contains(player))
                                {
                                    continue;
                                }
                                WarnList.Add(player);
                                Log.LogFatal("                    Duplicate BackpackReference Detected! "+charname);
                                // The first notification plays the join sound as an audible cue,
                                // and the second names the player in a different color.
                                Notification($"Duplicate BackpackReference Detected!", "FF6B6B", true);
                                Notification($"{AddColor(charname, "FF6B6B")} has a \"linked\" backpack with yours!", "FFFF00");
                                return;
                            }
                            else
                            {
                                // Removing the player lets a later match be reported again.
                                WarnList.Remove(player);
                            }
                        }
                    }
                }
            }
        return;
        }
    }

    public static void OnEventPatch(Harmony harmony)
    {
        // Looks up the non-public static OnEvent(EventData) overload explicitly. The
        // null-forgiving operator only silences the compiler; the null check below still handles a
        // missing method.
        MethodInfo originalMethod = typeof(PhotonNetwork).GetMethod("OnEvent", BindingFlags.Static | BindingFlags.NonPublic, null, [typeof(EventData)], null)!;
        if (originalMethod == null)
        {
            Log.LogError("Failed to find OnEvent method!");
            return;
        }
        
        MethodInfo preEvent = typeof(EventAlert).GetMethod("PreOnEvent", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        // The prefix from EventAlert runs before each call to PhotonNetwork.OnEvent, which
        // receives incoming Photon events.
        harmony.Patch(originalMethod, prefix: new HarmonyMethod(preEvent));
    }
}
