/*
 * Applies a character's look to the matching live NPC by calling the Personnel mod's API through
 * reflection. Api finds the Personnel.API type once and caches the result, a miss included. Apply
 * then resolves the API methods, makes Personnel re-read its packs, fetches the definition, finds
 * the NPC through PhoneWorld.FindNpc and applies the appearance, then the optional distortion.
 * Every failure comes back as an Outcome value instead of an exception.
 */
using System;
using System.Reflection;
using Il2CppScheduleOne.NPCs;
using static Personify.Core;

namespace Personify.App;

/// <summary>Apply a character's look on the live NPC through Personnel's runtime API - by reflection, so the soft
/// dependency holds and there is no build-time reference. The phone does not wait for the next load: Personnel re-reads
/// the packs, the character's NPC is found in the world, and the look is applied to it.</summary>
internal static class PhoneLook
{
    internal enum Outcome { Applied, NoPersonnel, NoDefinition, NotInWorld, Failed }

    static System.Type _api;
    /// <summary>
    /// Guards the search so it runs at most once; when it finds nothing, _api stays null for the
    /// rest of the session.
    /// </summary>
    static bool _searched;

    static System.Type Api()
    {
        if (_searched) return _api;
        _searched = true;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.GetName().Name != "Personnel") continue;
            _api = asm.GetType("Personnel.API", throwOnError: false);
            break;
        }
        if (_api == null) Log.Warning("[phone] Personnel.API not found - a look applies on the next save load.");
        return _api;
    }

    static MethodInfo Method(System.Type apiType, string name)
    {
        var m = apiType.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
        if (m == null) Log.Warning($"[phone] Personnel.API.{name} not found - this Personnel is older than the phone app needs.");
        return m;
    }

    internal static Outcome Apply(string defId, string saveId)
    {
        var api = Api();
        if (api == null) return Outcome.NoPersonnel;
        var reload = Method(api, "Reload");
        var tryGet = Method(api, "TryGet");
        var appearance = Method(api, "ApplyAppearance");
        var distortion = Method(api, "ApplyDistortion"); // optional
        // ApplyDistortion is left out of this check, so an API without it still gets the
        // appearance.
        if (reload == null || tryGet == null || appearance == null) return Outcome.NoPersonnel;
        try
        {
            reload.Invoke(null, null);
            Log.Msg($"[phone] Personnel re-read the installed packs.");
            // The second slot stands for TryGet's out parameter. Invoke writes the out value back
            // into this array, so args[1] is read after the call.
            object[] args = { defId, null };
            if (!(tryGet.Invoke(null, args) is bool found && found) || args[1] == null)
            {
                Log.Warning($"[phone] Personnel has no definition '{defId}' after the reload.");
                return Outcome.NoDefinition;
            }
            var definition = args[1];
            // The ids are tried in order: the save id first, then the definition id. A blank save
            // id is skipped.
            var npc = PhoneWorld.FindNpc(saveId, defId);
            if (npc == null) { Log.Warning($"[phone] look: NPC '{saveId ?? defId}' is not in this world."); return Outcome.NotInWorld; }
            if (npc.Avatar == null) { Log.Warning($"[phone] look: NPC '{npc.ID}' has no avatar."); return Outcome.Failed; }
            if (!(appearance.Invoke(null, new object[] { npc.Avatar, definition }) is bool ok && ok))
            {
                Log.Error($"[phone] look: Personnel could not build the look of '{defId}'."); return Outcome.Failed;
            }
            // Runs only after the appearance succeeded, and its return value is ignored.
            distortion?.Invoke(null, new object[] { npc.Avatar, definition });
            Log.Msg($"[phone] look of '{defId}' applied to the live NPC '{npc.ID}'.");
            return Outcome.Applied;
        }
        catch (Exception ex)
        {
            // Invoke wraps exceptions thrown inside Personnel in a TargetInvocationException, so
            // the inner message is the useful one.
            Log.Error($"[phone] applying the look of '{defId}' failed: {ex.InnerException?.Message ?? ex.Message}");
            return Outcome.Failed;
        }
    }
}
