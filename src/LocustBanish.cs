/*
 * Plays a banishment effect at a floor point. A coroutine hosted on LocustFX.Instance builds a
 * temporary tree of additive quads, a light, ten vertical beams and six chain line renderers, then
 * animates it frame by frame for Duration seconds. While it runs it raises the entity's Sink
 * value, fires timed sounds and random particle bursts, and near the end sets Sink to 99 with a
 * final flash. The shader and the procedurally drawn chain texture are created once and cached in
 * static fields. Nothing plays if LocustFX.Instance is null, and the tree and its materials are
 * destroyed when the loop ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TheLocust;

/// 5.2s holy banishment cinematic at the ritual circle.
internal static class LocustBanish
{
    /// <summary>
    /// Length of the animation loop; fade-out starts at 4.4 s so alpha reaches zero exactly at 5.2
    /// s.
    /// </summary>
    public const float Duration = 5.2f;
    private static Shader _additive;
    private static Texture2D _chain;
    private static readonly Color Gold = new Color(1f, 0.72f, 0.22f);
    private static readonly Color Pale = new Color(1f, 0.92f, 0.6f);

    public static void Play(LocustEntity e, Vector3 floor)
    {
        if (LocustFX.Instance != null)
            LocustFX.Instance.StartCoroutine(Run(e, floor));
    }

    /// <summary>
    /// Lies flat by default (rotated 90 degrees about X) and stays upright when vertical; a missing
    /// CircleTex key leaves the texture null.
    /// </summary>
    private static Transform Disc(Transform parent, string tex, float size, float y, Color c, bool vertical = false)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive's collider is removed so the effect cannot block physics.
        Object.Destroy(go.GetComponent<Collider>());
        go.name = tex;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * y;
        go.transform.localRotation = vertical ? Quaternion.identity : Quaternion.Euler(90, 0, 0);
        go.transform.localScale = Vector3.one * size;
        LocustAssets.CircleTex.TryGetValue(tex, out var t);
        var r = go.GetComponent<Renderer>();
        r.material = Mat(t, c);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go.transform;
    }

    private static Material Mat(Texture tex, Color c)
    {
        // Looked up once and cached, falling back through two other shader names.
        if (_additive == null)
            _additive = Shader.Find("Legacy Shaders/Particles/Additive")
                   ?? Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default");
        // Queue 3100 draws after Unity's default transparent queue of 3000.
        var m = new Material(_additive) { mainTexture = tex, renderQueue = 3100 };
        // Particle shaders tint through _TintColor, here set to 60% of the colour.
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c * 0.6f);
        m.color = c;
        return m;
    }

    private static void SetAlpha(Renderer r, float a)
    {
        // Renderer.material gives this renderer its own material instance, so each fade affects
        // only this renderer.
        var m = r.material;
        var c = m.color;
        c.a = a;
        m.color = c;
        if (m.HasProperty("_TintColor"))
        {
            var tc = m.GetColor("_TintColor");
            // Tint alpha is kept at half of the main alpha.
            tc.a = 0.5f * a;
            m.SetColor("_TintColor", tc);
        }
    }

    /// <summary>
    /// Built once; Repeat wrap lets Tile mode repeat it along each chain line.
    /// </summary>
    private static Texture2D ChainTex()
    {
        if (_chain != null) return _chain;
        var t = new Texture2D(64, 32, TextureFormat.RGBA32, true);
        t.wrapMode = TextureWrapMode.Repeat;
        _chain = t;
        for (int yy = 0; yy < 32; yy++)
            for (int x = 0; x < 64; x++)
            {
                // An ellipse centred at (16,16) with radii 14 and 9 pixels; alpha is 1 where the
                // normalised distance is 0.8 (e.g. x=16, yy=23.2) and reaches 0 at 0.8 ± 1/6.
                float dx = (x - 16f) / 14f, dy = (yy - 16f) / 9f;
                float ring = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01(1f - Mathf.Abs(ring - 0.8f) * 6f); // link (torus cross-section)
                // A solid bar covers x 35–61 and rows 14–18, joining one link to the next tile.
                float bar = x > 34 && x < 62 && Mathf.Abs(yy - 16) < 3 ? 1f : 0f; // link + bar segment
                float v = Mathf.Max(a, bar);
                _chain.SetPixel(x, yy, new Color(1, 1, 1, v));
            }
        _chain.Apply();
        return _chain;
    }

    private static void Play3D(string key, string part, Vector3 pos, float range, float vol)
    {
        AudioClip clip = null;
        if (LocustAssets.Sounds.TryGetValue(key, out var list))
            clip = list.Find(x => x.name.Contains(part));
        // Falls back to any clip under the key when none matches part; no sound when neither
        // exists.
        if (clip == null) clip = LocustAssets.Random(key);
        if (clip == null) return;
        // The temporary object is destroyed half a second after the clip ends.
        var go = new GameObject("LocustBanishSound") { transform = { position = pos } };
        var a = LocustEntity.NewSource(go, range);
        a.minDistance = 4f;
        a.PlayOneShot(clip, vol * Plugin.Volume.Value);
        Object.Destroy(go, clip.length + 0.5f);
    }

    private static IEnumerator Run(LocustEntity e, Vector3 floor)
    {
        var root = new GameObject("LocustBanishCircle");
        // Lifted 3 cm so the flat quads sit just above the floor.
        root.transform.position = floor + Vector3.up * 0.03f;
        var ring = Disc(root.transform, "ring", 5f, 0f, Gold);
        var inner = Disc(root.transform, "inner", 3.2f, 0.25f, Pale);
        var runes = Disc(root.transform, "runes", 2f, 0.02f, Gold);
        var flare = Disc(root.transform, "flare", 4f, 1.4f, Pale, true);
        var lt = new GameObject("Light").AddComponent<Light>();
        lt.transform.SetParent(root.transform, false);
        lt.transform.localPosition = Vector3.up * 1.2f;
        lt.type = LightType.Point;
        lt.color = Gold;
        lt.range = 9f;
        lt.intensity = 0f;
        var beams = new List<Transform>();
        // Ten beams spaced 36 degrees apart on a 2.2-unit ring.
        for (int i = 0; i < 10; i++)
        {
            var b = Disc(root.transform, "beam", 1f, 0f, Pale, true);
            float ang = i * 36f * Mathf.Deg2Rad;
            b.localPosition = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 2.2f;
            beams.Add(b);
        }
        var chains = new List<LineRenderer>();
        for (int i = 0; i < 6; i++)
        {
            var lr = new GameObject("Chain").AddComponent<LineRenderer>();
            lr.transform.SetParent(root.transform, false);
            lr.material = Mat(ChainTex(), Gold);
            lr.textureMode = LineTextureMode.Tile;
            lr.widthMultiplier = 0.09f;
            lr.positionCount = 2;
            chains.Add(lr);
        }

        // The coroutine runs on LocustFX.Instance, so it exists here.
        LocustFX.Instance.Holy(1f);
        Play3D("holy", "sweep", floor + Vector3.up, 30f, 0.8f);
        Play3D("banish", "chain", floor + Vector3.up, 22f, 0.55f);

        bool screech = false, rumble = false, heaven = false;
        var cam = SemiFunc.MainCamera();
        float t = 0f;
        while (t < Duration)
        {
            // fadeIn reaches 1 at 0.5 s; fadeOut stays 1 until 4.4 s, then falls linearly, e.g.
            // t=4.8 gives 0.5.
            float fadeIn = Mathf.SmoothStep(0f, 1f, t / 0.5f);
            float fadeOut = 1f - Mathf.Clamp01((t - 4.4f) / 0.8f);
            float a = fadeIn * fadeOut;

            // Disc sizes follow fadeIn only, so they never shrink during fade-out; only their
            // alpha fades.
            ring.localScale = Vector3.one * 5f * fadeIn;
            inner.localScale = Vector3.one * 3.2f * fadeIn;
            runes.localScale = Vector3.one * 2f * fadeIn;
            ring.Rotate(0, 20f * Time.deltaTime, 0, Space.World);
            inner.Rotate(0, -35f * Time.deltaTime, 0, Space.World);
            runes.Rotate(0, 60f * Time.deltaTime, 0, Space.World);
            inner.localPosition = Vector3.up * (0.25f + 0.08f * Mathf.Sin(t * 3f));

            if (cam != null)
                flare.rotation = Quaternion.LookRotation(flare.position - cam.transform.position);
            flare.localScale = Vector3.one * (3f + 0.6f * Mathf.Sin(t * 17f)) * a;

            lt.intensity = (3f + Mathf.Sin(t * 23f)) * a;
            // Also covers the LineRenderers, so the chains fade with the discs.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                SetAlpha(r, a);

            for (int i = 0; i < beams.Count; i++)
            {
                // Each beam cycles every 1.25 s, offset 0.17 of a cycle per index; its length
                // follows a sine arc up to 4.5 times alpha, plus 0.01 so the scale is never zero.
                float ph = Mathf.Repeat(t * 0.8f + i * 0.17f, 1f);
                float len = Mathf.Sin(ph * Mathf.PI) * 4.5f * a + 0.01f;
                var b = beams[i];
                b.localScale = new Vector3(0.45f, len, 1f);
                if (cam != null)
                    b.rotation = Quaternion.LookRotation(
                        Vector3.ProjectOnPlane(b.position - cam.transform.position, Vector3.up) + Vector3.forward * 0.001f);
                // Raised by half the length so the quad's bottom edge stays on the floor ring.
                b.localPosition = new Vector3(b.localPosition.x, len * 0.5f, b.localPosition.z);
            }

            // Each sound fires once, on the first frame past its time.
            if (!screech && t > 0.6f) { screech = true; Play3D("banish", "screech", floor + Vector3.up * 2f, 35f, 0.85f); }
            if (!rumble && t > 1.4f) { rumble = true; Play3D("banish", "rumble", floor, 28f, 0.45f); }
            if (!heaven && t > 3.9f) { heaven = true; Play3D("holy", "heaven", floor + Vector3.up, 30f, 0.7f); }

            if (e != null)
            {
                // Zero until 0.8 s, then an eased curve reaching 3.4 at 4.4 s; e.g. t=2.6 gives
                // 0.5^2.2 × 3.4 ≈ 0.74.
                float rise = Mathf.Pow(Mathf.Clamp01((t - 0.8f) / 3.6f), 2.2f) * 3.4f;
                e.Sink = Mathf.Max(e.Sink, rise); // once at 99, the burst below is not repeated
                var body = e.transform.position;
                for (int i = 0; i < chains.Count; i++)
                {
                    // Floor anchors are 60 degrees apart on a 2.4-unit ring turning 25 degrees per
                    // second; the other ends attach to the body at heights 0.6 to 2.35 with slight
                    // jitter.
                    float ang = (i * 60f + t * 25f) * Mathf.Deg2Rad;
                    chains[i].SetPosition(0, floor + new Vector3(Mathf.Cos(ang), 0.05f, Mathf.Sin(ang)) * 2.4f * fadeIn);
                    chains[i].SetPosition(1, body + Vector3.up * (0.6f + 0.35f * i) + Random.insideUnitSphere * 0.05f);
                    chains[i].widthMultiplier = 0.09f * a;
                }
                // Chances are rolled each frame, so bursts come more often at higher frame rates.
                if (Random.value < 0.25f)
                    LocustFX.Burst(body + Vector3.up * Random.Range(0.3f, 2.4f), Pale, 6, 0.08f, 2.5f, 0.9f);
                if (Random.value < 0.2f)
                    LocustFX.Burst(floor + Random.insideUnitSphere * 1.5f, new Color(0.01f, 0.01f, 0.01f, 0.8f), 5, 0.6f, 0.6f, 1.6f);
            }

            // Demon gone: holy flash + gold nova
            if (t > 4.2f && e != null && e.Sink < 99f)
            {
                LocustFX.Instance.Holy(1f);
                LocustFX.Smoke(floor + Vector3.up, 1.6f);
                LocustFX.Burst(floor + Vector3.up, Gold, 80, 0.12f, 6f, 1.4f);
                e.Sink = 99f;
            }

            // Waits one frame, then advances t by that frame's duration.
            yield return null;
            t += Time.deltaTime;
        }
        // Destroying the root removes every disc, beam, chain and the light; their materials
        // outlive them unless destroyed too.
        foreach (var r in root.GetComponentsInChildren<Renderer>()) Object.Destroy(r.material);
        Object.Destroy(root);
    }
}
