// Stand-in for the host game's player types: avatar, voice chat, text-to-speech voice, torch.
// Private fields keep the names and types the plug-in reads by reflection.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public FlashlightController flashlightController;
    public bool isLocal;
    public string playerName;
    // -1 while alive; the enemy index passed to PlayerDeath afterwards.
    public int killedBy = -1;

    private bool isDisabled;
    private bool deadSet;
    private bool isSprinting;
    private bool isCrouching;
    private PlayerVoiceChat voiceChat;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        voiceChat = GetComponent<PlayerVoiceChat>();
        flashlightController = GetComponent<FlashlightController>();
    }

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        killedBy = enemyIndex;
    }

    // Host side: what the tests and the example drive or check.
    public bool IsDead => deadSet;
    public void SetSprinting(bool on) => isSprinting = on;
    public void SetDisabled(bool on) => isDisabled = on;
}

public class PlayerVoiceChat : MonoBehaviour
{
    private float clipLoudness;
    private GameObject TTSprefab;
    private AudioMixerGroup mixerTTSSound;
    private TTSVoice ttsVoice;

    internal void Init(GameObject prefab, TTSVoice voice, AudioMixerGroup mixer)
    {
        TTSprefab = prefab;
        ttsVoice = voice;
        mixerTTSSound = mixer;
    }
}

// One line said by a TTSVoice: text, voice number and where it was said.
public readonly struct Spoken
{
    public readonly string Text;
    public readonly int Voice;
    public readonly Vector3 Position;
    public Spoken(string text, int voice, Vector3 position) { Text = text; Voice = voice; Position = position; }
    public override string ToString() => $"[voice {Voice} at {Position}] {Text}";
}

public class TTSVoice : MonoBehaviour
{
    public int activeVoiceNum;

    public static readonly List<Spoken> Said = new();
    public static event Action<Spoken> OnSay;

    public void setVoice(int num) => activeVoiceNum = num;

    public void TTSSpeakNow(string text, bool crouch, string lang)
    {
        var s = new Spoken(text, activeVoiceNum, transform.position);
        Said.Add(s);
        OnSay?.Invoke(s);
    }

    internal static void Reset()
    {
        Said.Clear();
        OnSay = null;
    }
}

public class FlashlightController : MonoBehaviour
{
    public bool LightActive;
    public Light spotlight;

    // Host side: switch the torch.
    public void Toggle(bool on)
    {
        LightActive = on;
        if (spotlight != null) spotlight.enabled = on;
    }
}

// Marks a player's ragdoll; vision rays pass through it.
public class PlayerTumble : MonoBehaviour { }
