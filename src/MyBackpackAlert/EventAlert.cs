/*
 * Screens incoming Photon events by their code and shows alerts when another player instantiates a
 * listed prefab, destroys a character or player object, or requests or takes ownership of a
 * character. PreOnEvent is the single entry point: it checks the plugin's config toggles, then
 * hands the event to one handler per code. The destroy and ownership handlers return false for an
 * event they flag, and PreOnEvent passes that result on. It returns true for every other code.
 * Alerts go through Plugin.Notification with text colored by Plugin.AddColor, and details are
 * written to Plugin.Log.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace MyBackpackAlert;
using Player = Photon.Realtime.Player;

internal class EventAlert
{
  /// <summary>
  /// Holds the prefab names checked by LogInstantiateEvent after it strips any "0_Items/" prefix.
  /// Matching is exact and case-sensitive, so "Tumbleweed" would not match the "tumbleweed" entry.
  /// </summary>
  private static readonly HashSet<string> DangerousInstantiate = new HashSet<string>
  {
    "BeeSwarm",
    "BigAsteroid",
    "Bingbong_Blow",
    "Bingbong_Grab",
    "Bingbong_Push",
    "Bingbong_Push_Gentle",
    "Bingbong_Suck",
    "Boy",
    "Boy-Local",
    "Boy-Remote",
    "ButtonsInputField",
    "Character_old",
    "Character_Scoutmaster",
    "DebugUICanvas",
    "DebugUIPersistentCanvas",
    "Flag_planted_turtle",
    "GhostBall",
    "HeaderModalField",
    "Hellephant",
    "Hellephant-Local",
    "Hellephant-Remote",
    "InputHandler",
    "Knot",
    "LoadingScreenHandler",
    "Modal",
    "MushroomZombie",
    "MushroomZombie_Player",
    "PetrifiedScout",
    "My Robot Kyle -done-",
    "Player Controller",
    "Skeleton",
    "SkeletonExplosion",
    "SmallAsteroid",
    "Spaceship",
    "Speaker",
    "SubheaderModalField",
    "TestConstruct",
    "Tornado",
    "tumbleweed",
    "VFX_SporeExploExploEdibleSpawn",
    "VFX_SporeExploExploEdibleSpawn_NoKnockback",
    "ZomBear",
    "ZomBear-Local",
    "ZomBear-Remote",
    "ZomBunny",
    "ZomBunny-Local",
    "ZomBunny-Remote",
    "Cheat Compass",
    "Cheat Compass 1",
    "BaseConstructable Variant",
    "BaseConstructablePreview",
    "BaseObject",
    "TestConstructable Variant",
    "BounceShroomSpawn",
    "HealingPuffShroomSpawn",
    "ShelfShroomPrePlaced",
    "ShelfShroomSpawn",
    "LuggageAncient",
    "LuggageBig",
    "LuggageCursed",
    "LuggageEpic",
    "LuggageSmall",
    "PickAxeHammered_Shitty"
  };

  /// <summary>
  /// Codes 204, 209 and 210 all share the EnableOwnershipAlert setting, while 202 has its own
  /// toggle. When a toggle is off, the event returns true without being inspected.
  /// </summary>
  private static bool PreOnEvent(EventData photonEvent)
  {
    byte code = photonEvent.Code;
    
    switch (code)
    {
      // Instantiation is only logged, never flagged: the result is true whether or not an alert
      // fires.
      case 202: // Instantiate
        if (!Plugin.EnableInstantiateAlert.Value) return true;
        LogInstantiateEvent(photonEvent);
        return true;

      case 204: // Destroy
        if (!Plugin.EnableOwnershipAlert.Value) return true;
        return HandleDestroyEvent(photonEvent);

      case 209: // Ownership request
        if (!Plugin.EnableOwnershipAlert.Value) return true;
        return HandleOwnershipRequestEvent(photonEvent);

      case 210: // Ownership transfer
        if (!Plugin.EnableOwnershipAlert.Value) return true;
        return HandleOwnershipTransferEvent(photonEvent);

      default:
        return true;
    }
  }

  /// <summary>
  /// Flags a destroy only when the target view has an owner, the sender is a known non-master
  /// player in the current room, and the view carries a Character or the game's Player component.
  /// Every other case returns true.
  /// </summary>
  private static bool HandleDestroyEvent(EventData photonEvent)
  {
    try
    {
      // Custom data that is not a Hashtable skips every check and falls through to true.
      Hashtable hashtable = photonEvent.CustomData as Hashtable;
      if (hashtable != null)
      {
        // The view ID is unboxed from byte key 0. A missing key or a non-int value throws, and the
        // catch below returns false.
        int viewId = (int)(hashtable[(byte)0]);
        PhotonView photonView = PhotonView.Find(viewId);
        int sender = photonEvent.Sender;
        // This is null when there is no current room or the actor number has no player, and that
        // skips the alert.
        Player player = PhotonNetwork.CurrentRoom?.GetPlayer(sender);

        if (photonView != null && photonView.Owner != null)
        {
          Player owner = photonView.Owner;
          if (player != null && !player.IsMasterClient)
          {
            // 체크 1: 캐릭터 오브젝트인지 확인
            if (photonView.GetComponent<Character>() != null)
            {
              // Character is tested before the Player component, so a view that has both produces
              // only the character alert.
              Plugin.Notification(
                  $"{Plugin.AddColor("[CHARACTER DESTROY (204)]", "FF0000")} " +
                  $"{Plugin.AddColor(player?.NickName ?? $"Actor {sender}", "00FFFF")} tried to destroy " +
                  $"{Plugin.AddColor(owner?.NickName ?? "your", "00FFFF")}'s character!",
                  "FFFF00",
                  isFromMaster: true
              );
              Plugin.Log.LogFatal($"Character Destroy Request (204) | ViewID: {viewId}, Attacker: {sender}");
              return false;
            }

            // 체크 2: 플레이어 오브젝트인지 확인
            if (photonView.GetComponent<global::Player>() != null)
            {
              Plugin.Notification(
                  $"{Plugin.AddColor("[PLAYER DESTROY (204)]", "FF0000")} " +
                  $"{Plugin.AddColor(player?.NickName ?? $"Actor {sender}", "00FFFF")} tried to destroy " +
                  $"{Plugin.AddColor(owner?.NickName ?? "your", "00FFFF")}'s player object!",
                  "FFFF00",
                  isFromMaster: true
              );
              Plugin.Log.LogFatal($"Player Destroy Request (204) | ViewID: {viewId}, Attacker: {sender}");
              return false;
            }
          }
        }
      }
    }
    catch (System.Exception ex)
    {
      Plugin.Log.LogError($"Error in HandleDestroyEvent: {ex}");
      return false;
    }

    return true;
  }

  /// <summary>
  /// Walks every requested view ID and stops at the first one that holds a Character whose owner
  /// actor number differs from the sender. This check does not exempt the master client.
  /// </summary>
  private static bool HandleOwnershipRequestEvent(EventData photonEvent)
  {
    try
    {
      // Data that is not an int[] skips the loop and returns true.
      int[] viewIds = photonEvent.CustomData as int[];
      if (viewIds != null)
      {
        int sender = photonEvent.Sender;
        foreach (int viewId in viewIds)
        {
          PhotonView photonView = PhotonView.Find(viewId);
          if (photonView != null)
          {
            // 체크: 캐릭터 오브젝트에 대한 소유권 요청인 경우
            if (photonView.GetComponent<Character>() != null)
            {
              // A request for a view the sender already owns is ignored. Example: for a view owned
              // by actor 3, a request from actor 5 alerts and returns false, while a request from
              // actor 3 moves on to the next ID.
              if (photonView.OwnerActorNr != sender)
              {
                Player attacker = PhotonNetwork.CurrentRoom?.GetPlayer(sender);
                Player owner = photonView.Owner;
                Plugin.Notification(
                    $"{Plugin.AddColor("[OWNERSHIP REQUEST (209)]", "FF0000")} " +
                    $"{Plugin.AddColor(attacker?.NickName ?? $"Actor {sender}", "00FFFF")} requested ownership of " +
                    $"{Plugin.AddColor(owner?.NickName ?? "your", "00FFFF")}'s character!",
                    "FFFF00",
                    isFromMaster: true
                );
                Plugin.Log.LogFatal($"Character Ownership Request (209) | ViewID: {viewId}, Owner: {photonView.OwnerActorNr}, Requester: {sender}");
                return false;
              }
            }
          }
        }
      }
    }
    catch (System.Exception ex)
    {
      Plugin.Log.LogError($"Error in HandleOwnershipRequestEvent: {ex}");
    }

    return true;
  }

  /// <summary>
  /// Reads a payload of a view ID and a new owner actor number. It flags the event when a known
  /// non-master sender targets an owned view that has a Character. The new owner number is only
  /// logged, never compared.
  /// </summary>
  private static bool HandleOwnershipTransferEvent(EventData photonEvent)
  {
    try
    {
      int[] data = photonEvent.CustomData as int[];
      if (data == null)
      {
        return false;
      }

      // An array shorter than two elements throws here, and the catch returns false.
      int viewID = data[0];
      int newOwnerActorNumber = data[1];
      int sender = photonEvent.Sender;

      Player attacker = PhotonNetwork.CurrentRoom?.GetPlayer(sender);
      PhotonView photonView = PhotonView.Find(viewID);

      // 체크: 캐릭터 오브젝트에 대한 소유권 이전 시도인 경우
      if (photonView != null && photonView.Owner != null)
      {
        Player owner = photonView.Owner;
        // Both a null attacker and a master-client sender fall through to true.
        if (attacker != null && !attacker.IsMasterClient)
        {
          if (photonView.GetComponent<Character>() != null)
          {
            Plugin.Notification(
                $"{Plugin.AddColor("[OWNERSHIP THEFT (210)]", "FF0000")} " +
                $"{Plugin.AddColor(attacker?.NickName ?? $"Actor {sender}", "00FFFF")} tried to steal ownership of " +
                $"{Plugin.AddColor(owner?.NickName ?? "your", "00FFFF")}'s character!",
                "FFFF00",
                isFromMaster: true
            );
            Plugin.Log.LogWarning($"Character Ownership Theft (210) | ViewID: {viewID}, Sender: {sender}, NewOwner: {newOwnerActorNumber}");
            return false;
          }
        }
      }
    }
    catch (System.Exception ex)
    {
      Plugin.Log.LogError($"Error in HandleOwnershipTransferEvent: {ex}");
      return false;
    }

    return true;
  }

  /// <summary>
  /// Reads the prefab name from event parameter 245 and, if the name is listed, shows the sender's
  /// nickname unless the sender is the master client.
  /// </summary>
  private static void LogInstantiateEvent(EventData photonEvent)
  {
    // Missing parameters, or a payload without byte key 0, end the call silently with no log.
    if (photonEvent.Parameters == null || !(photonEvent.Parameters.ContainsKey(245)))
    {
      return;
    }

    Hashtable hashtable = photonEvent.Parameters[245] as Hashtable;

    if (hashtable == null || !(hashtable.ContainsKey((byte)0)))
    {
      return;
    }

    string prefabName = (hashtable[(byte)0]) as string;
    // Example: "0_Items/Tornado" becomes "Tornado", which is listed. Replace removes the prefix
    // wherever it appears in the name.
    string cleanName = prefabName.Replace("0_Items/", "");
    if (DangerousInstantiate.Contains(cleanName))
    {
      // If the sender cannot be resolved, no notification is shown but the log line below still
      // runs. A master-client sender returns before logging.
      if (PhotonNetwork.TryGetPlayer(photonEvent.Sender, out var player))
      {
        if (player.IsMasterClient)
        {
          return;
        }

        Plugin.Notification($"[Instantiate] {Plugin.AddColor(player.NickName, "FF6B6B")} : [ {cleanName} ]",
          color: "C0C0C0", false);
      }

      Plugin.Log.LogMessage($"Dangerous instantiation: {photonEvent.Sender} | {cleanName}");
    }
  }
}
