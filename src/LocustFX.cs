using System.Collections;
using UnityEngine;

namespace TheLocust;

/// <summary>
/// Screen and world effects on every machine: the gaze overlay, the holy flash, the kill
/// jumpscare, smoke and particle bursts, and the creak, lure and mimic sounds.
/// </summary>
internal sealed class LocustFX : MonoBehaviour
{
    public static LocustFX Instance;
    /// <summary>
    /// Set each frame by LocustDirector.SenseLocal while the local player holds it in view.
    /// </summary>
    public static bool Gaze;

    /// <summary>
    /// Names the synthesized lures carry, so PlayMimic can make one again from its name.
    /// </summary>
    private static readonly string[] Lures = { "lure_chime", "lure_squeak", "lure_whistle", "lure_knock" };
    private float _gaze, _holy, _dark;

    private void Awake() => Instance = this;

    private void Update()
    {
        // The overlay creeps in over about 1.5 s and lifts in under one; a flash of strength 1
        // fades in a second.
        _gaze = Mathf.MoveTowards(_gaze, Gaze ? 1f : 0f, Time.deltaTime * (Gaze ? 0.7f : 1.5f));
        _holy = Mathf.MoveTowards(_holy, 0f, Time.deltaTime);
        _dark = Mathf.MoveTowards(_dark, 0f, Time.deltaTime * 0.8f);
    }

    private void OnGUI()
    {
        void Fill(Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        }
        if (_gaze > 0.01f) Fill(new Color(0f, 0f, 0f, 0.55f * _gaze));
        if (_holy > 0.01f) Fill(new Color(1f, 0.8f, 0.35f, _holy));
        if (_dark > 0.01f) Fill(new Color(0f, 0f, 0f, _dark));
        GUI.color = Color.white;
    }

    public void Holy(float strength) => _holy = Mathf.Max(_holy, strength);

    /// <summary>
    /// Runs on every machine: the host calls it directly, clients from the kill event.
    /// </summary>
    public void PlayKill(int victimId, Vector3 pos, Quaternion rot)
    {
        var e = LocustDirector.Instance?.Entity;
        if (e != null && e.State != LocustState.Kill)
        {
            // NetPos too, so a client's glide does not pull it away from the victim.
            e.transform.position = e.NetPos = pos;
            e.transform.rotation = e.NetRot = rot;
            e.SetState(LocustState.Kill);
        }
        Play(LocustAssets.Random("jumpscare"), pos, 1f, 1f);
        var victim = SemiFunc.PlayerAvatarGetFromPhotonID(victimId);
        if (victim != null && victim == SemiFunc.PlayerAvatarLocal()) StartCoroutine(Jumpscare(victim, e));
    }

    private IEnumerator Jumpscare(PlayerAvatar victim, LocustEntity e)
    {
        _dark = 0.7f;
        for (var t = 0f; t < 1f; t += Time.deltaTime)
        {
            var cam = SemiFunc.MainCamera();
            if (cam != null && e != null)
                cam.transform.rotation = Quaternion.LookRotation(e.FacePosition - cam.transform.position);
            yield return null;
        }
        _dark = 1f;
        if (victim != null) victim.PlayerDeath(-1);
    }

    /// <summary>
    /// 0 dark to 1 lit, from the same lights and light model as the map scan.
    /// </summary>
    public static float Brightness(Vector3 p)
    {
        return 1f - LocustMapAnalyzer.Dark(p, LocustMapAnalyzer.Lights(), SemiFunc.LayerMaskGetVisionObstruct());
    }

    public static void Smoke(Vector3 pos, float size) =>
        Burst(pos, new Color(0.02f, 0.02f, 0.02f, 0.85f), Mathf.RoundToInt(14 * size), 0.35f * size, 1.2f * size, 1.6f);

    public static void Burst(Vector3 pos, Color color, int count, float size, float speed, float life)
    {
        if (Instance != null) Instance.StartCoroutine(Fly(pos, color, count, size, speed, life));
    }

    private static IEnumerator Fly(Vector3 pos, Color color, int count, float size, float speed, float life)
    {
        var parts = new Renderer[count];
        var vel = new Vector3[count];
        var shader = Shader.Find("Sprites/Default");
        for (var i = 0; i < count; i++)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            DestroyImmediate(q.GetComponent<Collider>());
            q.name = "LocustBurst";
            q.transform.position = pos;
            q.transform.localScale = Vector3.one * size;
            parts[i] = q.GetComponent<Renderer>();
            parts[i].material = new Material(shader) { color = color };
            parts[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            vel[i] = Random.insideUnitSphere.normalized * speed * Random.Range(0.5f, 1f);
        }
        for (var t = 0f; t < life; t += Time.deltaTime)
        {
            var c = color;
            c.a *= 1f - t / life;
            for (var i = 0; i < count; i++)
            {
                if (parts[i] == null) continue;
                parts[i].transform.position += vel[i] * Time.deltaTime;
                parts[i].material.color = c;
            }
            yield return null;
        }
        // Each quad's own material outlives it unless destroyed too.
        foreach (var r in parts) if (r != null) { Destroy(r.material); Destroy(r.gameObject); }
    }

    /// <summary>
    /// Kind 0 is a door creak, kind 1 a lure with nothing to mimic.
    /// </summary>
    public static void PlaySound(byte kind, Vector3 pos) =>
        Play(LocustAssets.Random(kind == 0 ? "creak" : "lure"), pos, 1f, 1f);

    /// <summary>
    /// Clients have no pool, so the name is looked up in the loaded sounds and the synthesized
    /// lures too. Warp 0 to 1 makes each lure louder and a little lower.
    /// </summary>
    public static void PlayMimic(string clip, Vector3 pos, float warp)
    {
        var c = LocustMapAnalyzer.MimicPool.Find(x => x != null && x.name == clip);
        if (c == null)
            foreach (var pool in LocustAssets.Sounds.Values)
                if ((c = pool.Find(x => x != null && x.name == clip)) != null) break;
        var i = System.Array.IndexOf(Lures, clip);
        if (c == null && i >= 0) c = SynthLure(i);
        if (c == null) c = LocustAssets.Random("lure");
        Play(c, pos, 0.6f + 0.4f * warp, 1f - 0.12f * warp);
    }

    /// <summary>
    /// Four short attention-grabbing sounds for levels with too little to mimic: a chime, a
    /// squeak, a whistle and a knock.
    /// </summary>
    public static AudioClip SynthLure(int i)
    {
        i = (i % 4 + 4) % 4;
        const float dur = 0.6f;
        var n = (int)(44100 * dur);
        var data = new float[n];
        var rng = new System.Random(i);
        for (var k = 0; k < n; k++)
        {
            var t = k / 44100f;
            var noise = (float)(rng.NextDouble() * 2 - 1);
            var swell = Mathf.Sin(Mathf.PI * t / dur);
            var v = i switch
            {
                // two bell partials ringing down
                0 => (Mathf.Sin(6.2831855f * 1320 * t) + 0.5f * Mathf.Sin(6.2831855f * 3300 * t)) * Mathf.Exp(-t * 5) * 0.4f,
                // a rubber squeak: pitch bends up and back down
                1 => Mathf.Sin(6.2831855f * (900 + 500 * swell) * t) * swell * 0.5f,
                // a two-note whistle, high then lower
                2 => Mathf.Sin(6.2831855f * (t < dur / 2 ? 1900 : 1500) * t) * swell * 0.45f,
                // three knocks on wood, 0.2 s apart
                _ => Mathf.Exp(-Mathf.Repeat(t, 0.2f) * 60) * (Mathf.Sin(6.2831855f * 180 * t) * 0.7f + noise * 0.3f)
            };
            data[k] = Mathf.Clamp(v, -1, 1);
        }
        var clip = AudioClip.Create(Lures[i], n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Play(AudioClip clip, Vector3 pos, float vol, float pitch)
    {
        if (clip == null) return;
        var go = new GameObject("LocustSound") { transform = { position = pos } };
        var s = LocustEntity.NewSource(go, 30f);
        s.pitch = pitch;
        s.PlayOneShot(clip, vol * Plugin.Volume.Value);
        Destroy(go, clip.length / pitch + 0.5f);
    }
}
