// Stand-in for the engine's audio mixer: a group is only a handle that sources route to.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
