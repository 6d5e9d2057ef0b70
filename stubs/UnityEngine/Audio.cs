// Stand-in for the engine's audio: clips hold real samples, and nothing is heard; every play is
// recorded (clip, where, how loud, pitch, when) so the host can read or print it.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

public class AudioClip : Object
{
    float[] _data; // interleaved by channel

    AudioClip() { }

    public int samples { get; private set; } // sample frames per channel
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
        if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
        if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
        return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            _data = new float[(long)lengthSamples * channels] };
    }

    // offsetSamples counts frames; what does not fit after the offset is left out.
    public bool SetData(float[] data, int offsetSamples)
    {
        long at = (long)offsetSamples * channels;
        if (data == null || at < 0 || at > _data.Length) return false;
        Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
        return true;
    }

}

public record struct SoundPlay(AudioClip Clip, Vector3 Position, float Volume, float Pitch, float Time);

public class AudioSource : Behaviour
{
    // Every sound started since the last Reset, in order; OnPlay is raised for each as it starts.
    public static readonly List<SoundPlay> Played = [];
    public static event Action<SoundPlay> OnPlay;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public float dopplerLevel { get; set; } = 1f;
    public bool playOnAwake { get; set; } = true;
    public bool loop { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    public void Play() => Record(clip, volume);

    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Record(clip, volume * volumeScale);

    // Like the engine: a temporary "One shot audio" object at the point, removed when the clip ends.
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
    {
        if (clip == null) throw new ArgumentNullException(nameof(clip));
        var go = new GameObject("One shot audio");
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.volume = volume;
        source.Play();
        Destroy(go, clip.length);
    }

    // A disabled source or one on an inactive object stays silent, as in the engine.
    void Record(AudioClip c, float vol)
    {
        if (c == null || !isActiveAndEnabled) return;
        var play = new SoundPlay(c, transform.position, vol, pitch, Time.time);
        Played.Add(play);
        OnPlay?.Invoke(play);
    }

    internal static void Reset() => Played.Clear();
}
