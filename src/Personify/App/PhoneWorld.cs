using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using static Personify.Core;
using UnityEngine;

namespace Personify.App;

/// <summary>The few world reads the phone needs: where the local player stands, the game clock, the region of a point
/// and the live NPCs.</summary>
internal static class PhoneWorld
{
    internal static bool TryPlayer(out Vector3 pos, out float yaw)
    {
        pos = Vector3.zero;
        yaw = 0f;
        Player player = null;
        // Reading Player.Local can throw outside a save; that is logged and treated as no player.
        try { player = Player.Local; }
        catch (Exception ex) { Log.Warning($"[phone] reading the local player failed: {ex.Message}"); }
        if (player == null || player.transform == null)
        {
            Log.Warning("[phone] no local player - not in a loaded save.");
            return false;
        }
        pos = player.transform.position;
        yaw = player.transform.eulerAngles.y;
        return true;
    }

    /// <summary>The game clock as "HH:MM" from the game's own TimeManager (TimeManager.CurrentTime - an integer HHMM). Null if
    /// the game has no readable time, so an observation can say "unknown" instead of guessing.</summary>
    internal static string Clock()
    {
        try
        {
            if (!NetworkSingleton<TimeManager>.InstanceExists)
            {
                Log.Warning("[phone] no TimeManager - not in a loaded save.");
                return null;
            }
            var t = NetworkSingleton<TimeManager>.Instance.CurrentTime;
            // CurrentTime is HHMM, so 1435 gives 14 hours and 35 minutes, shown as "14:35".
            var hours = t / 100;
            var minutes = t % 100;
            // Values outside a day, such as 2400 or 1360, return null rather than a malformed
            // time.
            if (hours < 0 || hours > 23 || minutes < 0 || minutes > 59)
            {
                Log.Warning($"[phone] the game clock reads {t}, not a time of day.");
                return null;
            }
            return hours.ToString("00") + ":" + minutes.ToString("00");
        }
        catch (Exception ex)
        {
            Log.Error($"[phone] reading the game clock failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>The region the point is in - from the captured world when it names one, the game's Map otherwise.
    /// Null means no region.</summary>
    internal static string RegionAt(Vector3 pos)
    {
        // The captured world wins; the live map is only asked when it gives a null or empty
        // region.
        var fromWorld = Personify.Editor.World.WorldData.Current?.RegionAt(pos);
        if (!string.IsNullOrEmpty(fromWorld)) return fromWorld;
        try
        {
            if (!Singleton<Map>.InstanceExists)
            {
                Log.Warning("[phone] no captured world and no live map - the point gets no region.");
                return null;
            }
            // The region value is converted with ToString, so the caller gets the game's region
            // name as text.
            return Singleton<Map>.Instance.GetRegionFromPosition(pos).ToString();
        }
        catch (Exception ex)
        {
            Log.Warning($"[phone] reading the region from the live map failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Find a live NPC in the game's registry - the first id that matches, compared without regard to case.</summary>
    internal static NPC FindNpc(params string[] ids)
    {
        var registry = NPCManager.NPCRegistry;
        if (registry == null)
        {
            Log.Warning("[phone] the game's NPC registry is missing.");
            return null;
        }
        // Ids are tried in the order given, so an earlier id wins even if a later one also
        // matches; blank ids are skipped.
        foreach (var id in ids)
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            foreach (var candidate in registry)
            {
                if (candidate != null && string.Equals(candidate.ID, id, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>Place the local player next to a character, facing it: 2 m on the character's own forward, a hair above the
    /// ground, through the game's own PlayerMovement (reached as PlayerSingleton<T>).</summary>
    internal static bool TeleportNextTo(NPC npc)
    {
        try
        {
            if (!PlayerSingleton<PlayerMovement>.InstanceExists || Player.Local == null)
            {
                Log.Error("[phone] jump: no local player to move.");
                return false;
            }
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            var npcT = npc.transform;
            // Example: an NPC at (10, 0, 5) facing +Z puts the player at (10, 0.1, 7); the 0.1
            // lift keeps the player off the ground surface.
            var pos = npcT.position + npcT.forward * 2f + Vector3.up * 0.1f;
            // Facing the character: toward the place the player stands, flattened to the ground.
            var toNpc = npcT.position - pos;
            toNpc.y = 0f;
            // Below 0.1 m of flat distance LookRotation has no usable direction, so the rotation
            // falls back to identity.
            var rot = toNpc.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toNpc) : Quaternion.identity;
            movement.Teleport(pos, rot, false);
            Log.Msg($"[phone] jump: player placed next to '{npc.ID}' at {pos}.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"[phone] jump: teleport failed ({ex.Message}).");
            return false;
        }
    }
}
