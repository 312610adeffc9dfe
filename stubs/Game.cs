// Stand-in for the game PEAK: characters, players and their inventories, items and backpacks, the backpack wheel,
// the item database, inventory sync data and the connection log. The patched methods are kept from inlining,
// keep the parameter names that the patches bind, and do the plain thing their names say.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters => FindAll<Character>().ToList();

    public Player player;
    public CharacterData data = new();
    public string characterName;
    public bool isScoutmaster;
    public bool isZombie;
    public bool isBot;

    public bool IsLocal => this == localCharacter;

    // The game spawning a network player's character and player objects; view IDs follow PUN's actor * 1000 + n.
    public static Character Spawn(Photon.Realtime.Player owner)
    {
        Character character = SpawnView(new GameObject($"Character: {owner.NickName}"), owner, 1).AddComponent<Character>();
        character.gameObject.AddComponent<CharacterBackpackHandler>().character = character;
        character.player = SpawnView(new GameObject($"Player: {owner.NickName}"), owner, 2).AddComponent<Player>();
        character.player.character = character;
        character.characterName = owner.NickName;
        return character;
    }

    private static GameObject SpawnView(GameObject gameObject, Photon.Realtime.Player owner, int n)
    {
        PhotonView view = gameObject.AddComponent<PhotonView>();
        view.ViewID = owner.ActorNumber * 1000 + n;
        view.OwnerActorNr = owner.ActorNumber;
        return gameObject;
    }
}

public class CharacterData
{
    public bool isCarried;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool dead;
    public Item currentItem;
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
}

public class Player : MonoBehaviour
{
    public Character character;
    public ItemSlot[] itemSlots = [new(), new(), new()];
    public BackpackSlot backpackSlot = new();
    public ItemSlot tempFullSlot = new();

    public ItemSlot GetItemSlot(byte slotID) => slotID switch
    {
        3 => backpackSlot,
        250 => tempFullSlot,
        _ => slotID < itemSlots.Length ? itemSlots[slotID] : null
    };

    // The inventory another client sends of its player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        if (data == null || data.Length == 0)
            return;
        InventorySyncData sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
        for (int i = 0; i < itemSlots.Length && i < sync.slots.Length; i++)
            sync.slots[i].Fill(itemSlots[i]);
        sync.backpackSlot.Fill(backpackSlot);
        sync.tempSlot.Fill(tempFullSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (slot == null || !ItemDatabase.TryGetItem(itemID, out Item prefab))
            return false;
        slot.prefab = prefab;
        slot.data = instanceData;
        return true;
    }

    // The slot loses its item and keeps its data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmptySlot(Optionable<byte> slot)
    {
        if (slot.IsSome && GetItemSlot(slot.Value) is { } itemSlot)
            itemSlot.prefab = null;
    }
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemInstanceData data = new(Guid.NewGuid());

    // The game spawning a networked item.
    public static T Spawn<T>(string name, ushort itemID) where T : Item, new()
    {
        GameObject gameObject = new(name);
        gameObject.AddComponent<PhotonView>();
        T item = gameObject.AddComponent<T>();
        item.itemID = itemID;
        return item;
    }

    public T GetData<T>(DataEntryKey key) where T : new() => data.GetData<T>(key);

    // Picks the item up into the interactor's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor) => interactor.player.AddItem(itemID, data, out _);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutInBackpackRPC(byte slotID, BackpackReference backpackReference)
    {
        ItemSlot slot = backpackReference.GetData().itemSlots[slotID];
        slot.prefab = this;
        slot.data = data;
    }
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Backpack;
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty() => prefab == null;
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { None, Backpack, Fanny }

    public BackpackType backpackType => prefab is Backpack backpack ? backpack.backpackType : BackpackType.None;
}

public enum DataEntryKey { BackpackData }

// The game keeps each item's instance data by its guid, so that synced data is the item's own.
public class ItemInstanceData
{
    private static readonly Dictionary<Guid, ItemInstanceData> byGuid = [];

    public Guid guid;
    private readonly Dictionary<DataEntryKey, object> entries = [];

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
        byGuid[guid] = this;
    }

    internal static ItemInstanceData Get(Guid guid) => byGuid.TryGetValue(guid, out ItemInstanceData data) ? data : new(guid);

    internal T GetData<T>(DataEntryKey key) where T : new()
    {
        if (!entries.TryGetValue(key, out object entry))
            entries[key] = entry = new T();
        return (T)entry;
    }
}

public class BackpackData
{
    public ItemSlot[] itemSlots = [new(), new(), new(), new()];
}

// A backpack on the ground (its view holds the Backpack) or worn (its view is the wearer's character).
public struct BackpackReference
{
    public PhotonView view;

    public static BackpackReference GetFromEquippedBackpack(Character character) =>
        new() { view = character.GetComponent<PhotonView>() };

    public bool TryGetBackpackItem(out Backpack backpack)
    {
        backpack = view.GetComponent<Backpack>();
        return backpack != null;
    }

    public ItemInstanceData GetItemInstanceData() =>
        TryGetBackpackItem(out Backpack backpack) ? backpack.data : view.GetComponent<Character>().player.backpackSlot.data;

    public BackpackData GetData() => GetItemInstanceData().GetData<BackpackData>(DataEntryKey.BackpackData);
}

public struct BackpackWheelSlice
{
    public bool isBackpackWear;
    public BackpackReference backpackReference;
}

// The local player's backpack wheel, open on a backpack.
public class BackpackWheel : MonoBehaviour
{
    public BackpackReference backpack;
    public Optionable<BackpackWheelSlice> chosenSlice;

    // Puts the chosen backpack on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Choose()
    {
        if (chosenSlice.IsSome && chosenSlice.Value.isBackpackWear && chosenSlice.Value.backpackReference.TryGetBackpackItem(out Backpack worn))
        {
            Character.localCharacter.player.backpackSlot.prefab = worn;
            Character.localCharacter.player.backpackSlot.data = worn.data;
        }
    }

    // Moves the held item into the backpack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryStash(byte backpackSlotID)
    {
        Item held = Character.localCharacter.data.currentItem;
        ItemSlot slot = backpack.GetData().itemSlots[backpackSlotID];
        slot.prefab = held;
        slot.data = held.data;
        Character.localCharacter.data.currentItem = null;
    }
}

public static class ItemDatabase
{
    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = UnityEngine.Object.FindAll<Item>().FirstOrDefault(i => i.itemID == itemID);
        return item != null;
    }
}

public class InventorySyncData : IBinarySerializable
{
    public struct SlotData
    {
        public ushort ItemID;
        public ItemInstanceData Data;

        internal SlotData(ItemSlot slot)
        {
            ItemID = slot.IsEmpty() ? (ushort)65535 : slot.prefab.itemID;
            Data = slot.IsEmpty() ? null : slot.data;
        }

        internal readonly void Fill(ItemSlot slot)
        {
            slot.prefab = ItemDatabase.TryGetItem(ItemID, out Item prefab) ? prefab : null;
            slot.data = Data;
        }

        internal readonly void Write(BinaryWriter writer)
        {
            writer.Write(ItemID);
            writer.Write(Data != null);
            if (Data != null)
                writer.Write(Data.guid.ToByteArray());
        }

        internal static SlotData Read(BinaryReader reader) => new()
        {
            ItemID = reader.ReadUInt16(),
            Data = reader.ReadBoolean() ? ItemInstanceData.Get(new Guid(reader.ReadBytes(16))) : null
        };
    }

    public SlotData[] slots = [];
    public SlotData backpackSlot;
    public SlotData tempSlot;

    public InventorySyncData() { }

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        slots = itemSlots.Select(slot => new SlotData(slot)).ToArray();
        this.backpackSlot = new SlotData(backpackSlot);
        tempSlot = new SlotData(tempFullSlot);
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write(slots.Length);
        foreach (SlotData slot in slots)
            slot.Write(writer);
        backpackSlot.Write(writer);
        tempSlot.Write(writer);
    }

    public void Deserialize(BinaryReader reader)
    {
        slots = new SlotData[reader.ReadInt32()];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = SlotData.Read(reader);
        backpackSlot = SlotData.Read(reader);
        tempSlot = SlotData.Read(reader);
    }
}

public class SFX_Instance
{
    public int timesPlayed;

    public void Play() => timesPlayed++;
}

// The game's connection log, where join and leave lines appear.
public class PlayerConnectionLog : MonoBehaviour
{
    public readonly List<string> messages = [];
    public SFX_Instance sfxJoin = new();

    private void AddMessage(string message)
    {
        Console.WriteLine($"[Connection log] {message}");
        messages.Add(message);
    }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public readonly bool IsNone => !IsSome;
        public T Value { get; private set; }

        public static Optionable<T> Some(T value) => new() { IsSome = true, Value = value };
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);

        static T GetFromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            T value = new();
            value.Deserialize(new BinaryReader(new MemoryStream(data)));
            return value;
        }

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            MemoryStream stream = new();
            value.Serialize(new BinaryWriter(stream));
            return stream.ToArray();
        }
    }
}
