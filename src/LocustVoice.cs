using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace TheLocust;

/// <summary>
/// Gives the Locust a voice by *borrowing* one: it clones a player's TTS voice prefab,
/// strips the networking/voice-chat bits off it, and re-homes it on the Locust with a
/// slightly lower pitch, so it speaks in-game like a teammate would.
/// </summary>
internal static class LocustVoice
{
    // A small vocabulary of ordinary teammate call-outs.
    public static readonly string[] Lines =
    [
        /*  0 */ "Hey, over here!",
        /*  1 */ "Guys, I found something big.",
        /*  2 */ "Can someone help me carry this?",
        /*  3 */ "Where are you?",
        /*  4 */ "Come here, quick.",
        /*  5 */ "I'm stuck, help me.",
        /*  6 */ "Is anyone there?",
        /*  7 */ "Wait for me.",
        /*  8 */ "I think it's safe now.",
        /*  9 */ "Follow me, I know the way.",
        /* 10 */ "Don't go that way.",
        /* 11 */ "I'm low on health.",
        /* 12 */ "Did you hear that?",
        /* 13 */ "Something is following me.",
        /* 14 */ "Hello?",
        /* 15 */ "I'm behind you.",
        /* 16 */ "Open the door.",
        /* 17 */ "Let's split up.",
        /* 18 */ "Over here, in this room.",
        /* 19 */ "Why are you running?",
        /* 20 */ "I see you.",
        /* 21 */ "Turn around.",
        /* 22 */ "Don't leave me alone.",
        /* 23 */ "It's me, don't worry.",
        /* 24 */ "We should go back to the truck.",
    ];

    /// <summary>
    /// Never reset, so only the first Say failure of the session is logged.
    /// </summary>
    private static bool _warned;

    #region Reflection

    /// <summary>
    /// Null when the game has no such type; Create then returns null.
    /// </summary>
    private static readonly Type TtsType = AccessTools.TypeByName("TTSVoice");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> VoiceChat =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
    private static readonly AccessTools.FieldRef<PlayerVoiceChat, GameObject> Prefab =
        AccessTools.FieldRefAccess<PlayerVoiceChat, GameObject>("TTSprefab");
    private static readonly AccessTools.FieldRef<PlayerVoiceChat, AudioMixerGroup> Mixer =
        AccessTools.FieldRefAccess<PlayerVoiceChat, AudioMixerGroup>("mixerTTSSound");

    #endregion

    public const int Normal = 12;

    // Clones a player's TTS voice onto the parent; returns the TTSVoice component, or null.
    public static Component Create(Transform parent)
    {
        if (TtsType is null) { Plugin.Log.LogWarning("Locust voice: TTSVoice type missing"); return null; }

        // Any connected player with a TTS prefab will do.
        PlayerVoiceChat donor = null;
        // The first player in the list with a TTS prefab is the donor.
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var vc = p != null ? VoiceChat(p) : null;
            if (vc != null && Prefab(vc) != null) { donor = vc; break; }
        }
        if (donor == null) { Plugin.Log.LogWarning("Locust voice: no player TTS prefab found"); return null; }

        // Instantiate under an inactive holder so nothing wakes, then strip
        // the networking and voice-chat bits first.
        var holder = new GameObject("LocustVoiceHolder");
        // The inactive holder keeps the clone from waking until the components are stripped;
        // DestroyImmediate is needed because Destroy waits until the end of the frame, after go is
        // activated below.
        holder.SetActive(false);
        var go = UnityEngine.Object.Instantiate(Prefab(donor), holder.transform);
        foreach (var c in go.GetComponentsInChildren<Component>(true))
        {
            // Matched by type name so no compile-time reference to those types is needed.
            var n = c != null ? c.GetType().Name : "";
            if (n == "PhotonView" || n == "PlayerVoiceChat" || n == "AudioLowPassLogic")
                UnityEngine.Object.DestroyImmediate(c);
        }
        var tts = go.GetComponentInChildren(TtsType, true);
        // Destroying the holder takes the clone with it.
        if (tts == null) { UnityEngine.Object.Destroy(holder); Plugin.Log.LogWarning("Locust voice: prefab has no TTSVoice"); return null; }

        // Reparented before the holder is destroyed, otherwise the clone would be destroyed along
        // with it.
        go.transform.SetParent(parent, worldPositionStays: false);
        go.transform.localPosition = Vector3.up * 2.3f; // roughly a player's head
        go.transform.localRotation = Quaternion.identity;
        UnityEngine.Object.Destroy(holder);

        var group = Mixer(donor);
        foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
        {
            if (group != null) src.outputAudioMixerGroup = group;
            src.spatialBlend = 1f;              // positional, not 2-D
            src.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff: full volume within 3 units, silent beyond 35.
            src.minDistance = 3f;
            src.maxDistance = 35f;
            src.dopplerLevel = 0f;
            src.pitch = 0.94f;                  // a hair lower — unsettling, still intelligible
        }
        go.SetActive(true);

        Plugin.Log.LogInfo($"Locust voice ready ({go.GetComponentsInChildren<AudioSource>(true).Length} audio sources)");
        return tts;
    }

    /// <param name="mimic">Speak in this player's TTS voice; null = the voice's own.</param>
    public static void Say(Component tts, int line, PlayerAvatar mimic)
    {
        // A missing voice or out-of-range line is logged on every call, unlike later failures.
        if (tts == null || line < 0 || line >= Lines.Length)
        {
            Plugin.Log.LogWarning($"Locust voice: cannot say line {line} (no voice)");
            return;
        }
        try
        {
            // Borrow the mimicked player's voice before speaking.
            var chat = mimic != null ? VoiceChat(mimic) : null;
            var voice = chat != null ? Traverse.Create(chat).Field("ttsVoice").GetValue() : null;
            // Without a mimic voice, setVoice is skipped and the clone's voice is left as it is.
            if (voice != null)
            {
                var num = Traverse.Create(voice).Field("activeVoiceNum").GetValue<int>();
                AccessTools.Method(TtsType, "setVoice").Invoke(tts, new object[] { num });
            }
            AccessTools.Method(TtsType, "TTSSpeakNow").Invoke(tts, new object[] { Lines[line], false, "en-US" });
            Plugin.Log.LogInfo($"Locust says: \"{Lines[line]}\" (mimic {(mimic != null ? mimic.name : "none")})");
        }
        catch (Exception e)
        {
            // GetBaseException unwraps the TargetInvocationException that Invoke wraps errors in.
            if (!_warned) Plugin.Log.LogWarning($"Locust voice failed: {e.GetBaseException().Message}");
            _warned = true;
        }
    }
}
