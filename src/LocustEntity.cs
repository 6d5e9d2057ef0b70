/*
 * Drives one Locust's body every frame without an Animator, for both locally owned and
 * network-driven instances. LateUpdate moves remote copies toward their network pose, smooths a
 * velocity estimate and turns the body toward its movement. While not Hidden, it then runs a fixed
 * pipeline. ChooseClip picks a clip and playback speed from the state and speed, Sample resets
 * bones to rest and writes the keyframed pose, Procedural layers duck, twitch, look and tilt on
 * top, Audio schedules ambient voice, and Recoil pushes the skeleton for flinches and banishing.
 * SetState, Play and Flinch are the outside entry points, and they only set fields that this
 * per-frame pipeline reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLocust
{
    internal enum LocustState : byte
    {
        Hidden,
        Lurk,
        Stalk,
        Peek,
        Crawl,
        Watch,
        Frenzy,
        Kill,
        Stare,
        Banished,
        Under
    }

    // ============================================================
    //  Every Locust, local or someone else's. No Animator. We sample
    //  the clips ourselves and shape the result with bone twists:
    //  head look-at, a slow tilt, twitches, ceiling duck, and a
    //  flinch pose. Reacts to hits.
    // ============================================================
    internal sealed class LocustEntity : MonoBehaviour
    {
        /// <summary>
        /// Changed only through SetState, which also toggles renderers and starts state-specific
        /// tilt and clip changes.
        /// </summary>
        internal LocustState State { get; private set; } = LocustState.Lurk;
        /// <summary>
        /// World point the head turns toward; when null, the look target is identity, so the head
        /// eases back to its animated pose.
        /// </summary>
        public Vector3? LookAt;
        public bool Remote;
        public Vector3 NetPos;
        public Quaternion NetRot = Quaternion.identity;
        public bool SteerByVelocity = true;
        /// <summary>
        /// Overwritten every LateUpdate with a smoothed world-space velocity measured from position
        /// change, so values written from outside do not last.
        /// </summary>
        public Vector3 Velocity;
        /// <summary>
        /// Only read in the Banished state, where it lowers the skeleton by up to 6 units; at 99 or
        /// more it also hides the renderers.
        /// </summary>
        public float Sink;

        /// <summary>
        /// Raised after a flinch caused by a fast rigidbody entering the trigger, with the entity
        /// and that body.
        /// </summary>
        public static Action<LocustEntity, Rigidbody> OnHit;

        /// <summary>
        /// Speeds in units per second at which each clip plays at speed 1; ChooseClip divides the
        /// measured speed by these to scale playback.
        /// </summary>
        private const float StalkSpeed = 1.57f, SprintSpeed = 3.44f, CrawlSpeed = 1.06f;

        /// <summary>
        /// Bone lookup by transform name; with duplicate names, the last child visited wins.
        /// </summary>
        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        private readonly Dictionary<Transform, Vector3> _restPos = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Quaternion> _restRot = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Pose captured by Play when a new clip starts, used as the starting point of the
        /// crossfade.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _snapRot = new Dictionary<Transform, Quaternion>();
        private readonly Dictionary<Transform, Vector3> _snapPos = new Dictionary<Transform, Vector3>();
        private Transform _head, _neck, _chest, _spine;
        private Vector3 _faceLocal;
        private Renderer[] _renderers;
        private LocustClip _clip;
        /// <summary>
        /// _fade runs from 0 to 1 over _fadeDur seconds; _speed multiplies how fast _time advances
        /// through the clip.
        /// </summary>
        private float _time, _fade = 1f, _fadeDur = 0.2f, _speed = 1f;

        private float _tilt, _tiltGoal, _tiltTimer = 3f;
        private float _twitchTimer = 3f, _twitchFrames, _twitchStep;
        private float _duck;
        private float _flinch;
        private Vector3 _twitchEuler;
        private Quaternion _look = Quaternion.identity;
        private Vector3 _lastPos;

        private AudioSource _voice;
        private Component _tts;
        private bool _ttsTried;
        private float _voiceTimer = 4f;

        public static LocustEntity Create(Vector3 pos, Quaternion rot)
        {
            // Clones the shared template and adds this component to the clone, so Awake runs after
            // the copy is active.
            var go = Instantiate(LocustAssets.Template, pos, rot);
            go.name = "TheLocust(Instance)";
            go.SetActive(true);
            return go.AddComponent<LocustEntity>();
        }

        private void Awake()
        {
            // Records every descendant's rest pose once; Sample and Recoil restore from these rest
            // values each frame.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t != transform)
                {
                    _bones[t.name] = t;
                    _restPos[t] = t.localPosition;
                    _restRot[t] = t.localRotation;
                }
            _head = Bone("Head");
            _neck = Bone("Neck");
            _chest = Bone("Chest");
            _spine = Bone("Spine");
            // the body's forward direction, expressed in head space
            if (_head != null)
                _faceLocal = Quaternion.Inverse(_head.rotation) * transform.forward;
            _renderers = GetComponentsInChildren<Renderer>(true);

            _voice = NewSource(gameObject, 4.5f);

            // Layer 2 is Unity's built-in Ignore Raycast layer, so the body is not hit by raycasts
            // that skip that layer.
            gameObject.layer = 2;
            var col = gameObject.AddComponent<CapsuleCollider>();
            col.isTrigger = true;                 // never blocks the player
            col.radius = 0.35f;                   // torso-sized, not the head
            col.height = 2.6f;
            col.center = Vector3.up * 1.3f;
            // A kinematic rigidbody lets the trigger collider receive OnTriggerEnter without
            // physics moving the body.
            var rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            _lastPos = transform.position;

            Play("Anim_Idle_Twitch", 0f);
        }

        private Transform Bone(string n) => _bones.TryGetValue(n, out var t) ? t : null;

        public static AudioSource NewSource(GameObject gameObject, float range)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            // Full volume stays within a quarter of the range, capped at 1 unit; for range 4.5
            // that gives minDistance 1 and a linear fade out to 4.5.
            s.minDistance = Mathf.Min(1f, range * 0.25f);
            s.maxDistance = range;
            s.dopplerLevel = 0f;
            s.playOnAwake = false;
            return s;
        }

        public void SetState(LocustState s)
        {
            // Repeated calls with the current state do nothing, so smoke and tilt effects fire
            // only on real changes.
            if (s == State) return;
            var from = State;
            State = s;
            foreach (var r in _renderers)
                r.enabled = s != LocustState.Hidden;
            // Smoke marks both vanishing into and appearing from Hidden.
            if (s == LocustState.Hidden || from == LocustState.Hidden)
                LocustFX.Smoke(transform.position + Vector3.up * 1.5f, 1f);
            if (s == LocustState.Peek || s == LocustState.Under) _tiltGoal = 0f;
            if (from == LocustState.Stare) _tiltTimer = UnityEngine.Random.Range(1.5f, 4f);
            // Stare sets a near-sideways head tilt of 85 to 90 degrees and a 99-second timer, so
            // Procedural does not pick a new tilt while staring; leaving Stare resets the timer to
            // 1.5 to 4 seconds.
            if (s == LocustState.Stare)
            {
                _tiltGoal = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(85f, 90f);
                _tiltTimer = 99f;
                PlayVoice("tilt", 1f);
            }
            // _time is reset even if the jumpscare clip is already playing, because Play returns
            // early for the current clip.
            if (s == LocustState.Kill) { _time = 0f; Play("Anim_InstantKill_Jumpscare", 0.05f); }
        }

        // ---- flinch + body collision reaction -----------------------
        private void OnTriggerEnter(Collider other)
        {
            var rb = other.attachedRigidbody;
            // Only a moving, non-kinematic body at 3 units per second or more counts as a hit;
            // hidden or banished Locusts ignore hits.
            if (rb == null || rb.isKinematic || rb.linearVelocity.magnitude < 3f ||
                State == LocustState.Hidden || State == LocustState.Banished) return;
            Flinch();
            OnHit?.Invoke(this, rb);
        }

        public void Flinch()
        {
            // A flinch in progress is not restarted, so rapid hits give one 0.3-second recoil and
            // one voice line.
            if (_flinch > 0f) return;
            _flinch = 0.30f;
            _tiltGoal = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(50f, 80f);
            _tiltTimer = 0.6f;
            PlayVoice("tilt", 1f);
        }

        public void PlayVoice(string key, float vol = 1f)
        {
            var c = LocustAssets.Random(key);
            if (c != null) _voice.PlayOneShot(c, vol * Plugin.Volume.Value);
        }

        /// <summary>
        /// A point 0.12 units in front of the head along the face direction; without a Head bone it
        /// falls back to 2.6 units above the root.
        /// </summary>
        public Vector3 FacePosition =>
            _head != null ? _head.position + _head.rotation * _faceLocal * 0.12f : transform.position + Vector3.up * 2.6f;

        public void Say(int line, int mimicViewId)
        {
            // The voice component is created at most once; if creation throws, _tts stays null and
            // later calls still pass it on.
            if (!_ttsTried)
            {
                _ttsTried = true;
                try { _tts = LocustVoice.Create(transform); }
                catch (Exception e) { Plugin.Log.LogWarning("Locust voice unavailable: " + e.GetBaseException().Message); }
            }
            LocustVoice.Say(_tts, line, mimicViewId >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(mimicViewId) : null);
        }

        public void Play(string name, float fade)
        {
            // Unknown clip names and the clip already playing are ignored, so ChooseClip can call
            // Play every frame without restarting playback.
            if (!LocustAssets.Clips.TryGetValue(name, out var c) || ReferenceEquals(c, _clip)) return;
            foreach (var kv in _restRot) { _snapRot[kv.Key] = kv.Key.localRotation; _snapPos[kv.Key] = kv.Key.localPosition; }
            _clip = c;
            _time = 0f;
            // A fade of zero or less makes the switch instant, and _fadeDur is at least 0.01
            // seconds so Sample never divides by zero.
            _fade = fade <= 0f ? 1f : 0f;
            _fadeDur = Mathf.Max(fade, 0.01f);
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            // Skips paused frames, which also keeps the velocity estimate from dividing by zero.
            if (dt <= 0f) return;

            if (Remote)
            {
                // Framerate-independent smoothing: at 60 fps k is about 0.18. A gap over 5 units
                // (squared distance 25) snaps straight to the network position.
                var k = 1f - Mathf.Exp(-12f * dt);
                transform.position = (transform.position - NetPos).sqrMagnitude > 25f
                    ? NetPos : Vector3.Lerp(transform.position, NetPos, k);
                transform.rotation = Quaternion.Slerp(transform.rotation, NetRot, k);
            }

            Velocity = Vector3.Lerp(Velocity, (transform.position - _lastPos) / dt, 1f - Mathf.Exp(-8f * dt));
            _lastPos = transform.position;
            var flat = new Vector3(Velocity.x, 0f, Velocity.z);

            // Turning needs a flat speed above 0.2; it is fast when Frenzy or above 4 units per
            // second, and crawling keeps its own orientation.
            if (!Remote && SteerByVelocity && flat.sqrMagnitude > 0.04f &&
                State != LocustState.Crawl)
            {
                var fast = State == LocustState.Frenzy || flat.sqrMagnitude > 16f;
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(flat), 1f - Mathf.Exp(-(fast ? 10f : 3.5f) * dt));
            }

            // Hidden Locusts still follow the network and track velocity, but do not animate,
            // sound or recoil.
            if (State == LocustState.Hidden) return;

            // Order matters: Sample resets bones to rest, so Procedural and Recoil must run after
            // it to layer their offsets on the sampled pose.
            ChooseClip();
            Sample(dt);
            Procedural(dt);
            Audio(dt);
            Recoil(dt);
        }

        private void ChooseClip()
        {
            var flat = new Vector3(Velocity.x, 0f, Velocity.z).magnitude;
            switch (State)
            {
                case LocustState.Peek: Play("Anim_Doorway_Peek", 0.35f); _speed = 1f; break;
                case LocustState.Crawl:
                    Play("Anim_Wall_Ceiling_Crawl", 0.15f);
                    // Near-stationary crawling plays at 0.12 speed; otherwise speed follows
                    // movement, e.g. 2.12 units per second gives 2.
                    _speed = Velocity.magnitude < 0.15f ? 0.12f : Mathf.Clamp(Velocity.magnitude / CrawlSpeed, 0.6f, 6f);
                    break;
                case LocustState.Kill: _speed = 1f; break;
                case LocustState.Banished: Play("Anim_Frenzy_Sprint", 0.1f); _speed = 2.6f; break;
                case LocustState.Under:
                    if (Velocity.magnitude > 0.25f)
                    {
                        Play("Anim_Wall_Ceiling_Crawl", 0.2f);
                        _speed = Mathf.Clamp(Velocity.magnitude / CrawlSpeed, 0.6f, 2f);
                    }
                    else { Play("Anim_Idle_Twitch", 0.5f); _speed = 0.6f; }
                    break;
                default:
                    // Frenzy sprints above 0.6 units per second, Lurk and Stalk only above 4, and
                    // Watch, Stare and Frenzy fall back to stalk or idle.
                    if (State == LocustState.Frenzy ? flat > 0.6f
                        : (State == LocustState.Lurk || State == LocustState.Stalk) && flat > 4f)
                    { Play("Anim_Frenzy_Sprint", 0.12f); _speed = Mathf.Clamp(flat / SprintSpeed, 0.5f, 4f); }
                    else if (flat > 0.25f)
                    { Play("Anim_Shadow_Stalk", 0.35f); _speed = Mathf.Clamp(flat / StalkSpeed, 0.4f, 1.5f); }
                    else { Play("Anim_Idle_Twitch", 0.45f); _speed = 1f; }
                    break;
            }
        }

        private void Sample(float dt)
        {
            // Rotations go back to rest every frame, so the look, tilt, twitch, duck and flinch
            // turns of bones that no track drives (all of them on the fallback) never pile up.
            foreach (var kv in _restRot) kv.Key.localRotation = kv.Value;
            if (_clip == null) return;
            // Non-looping clips hold their last frame once _time passes the clip length.
            _time += dt * _speed;
            var t = _clip.Loop ? Mathf.Repeat(_time, _clip.Length) : Mathf.Min(_time, _clip.Length);
            _fade = Mathf.Min(1f, _fade + dt / _fadeDur);
            var a = Mathf.SmoothStep(0f, 1f, _fade);

            foreach (var kv in _restPos) kv.Key.localPosition = kv.Value;
            foreach (var tr in _clip.Tracks)
            {
                if (!_bones.TryGetValue(tr.Bone, out var b)) continue;
                var ts = tr.Times;
                // BinarySearch returns the complement of the next larger index when t is not a
                // key, so ~k - 1 is the keyframe before t. E.g. times 0, 0.5, 1 and t 0.7 give k
                // 1, n 2 and u 0.4.
                var k = Array.BinarySearch(ts, t);
                if (k < 0) k = ~k - 1;
                // Before the first key k becomes -1 and is clamped to 0; at the last key n equals
                // k and u is 0.
                k = Mathf.Clamp(k, 0, ts.Length - 1);
                var n = Mathf.Min(k + 1, ts.Length - 1);
                var u = n == k ? 0f : Mathf.Clamp01((t - ts[k]) / (ts[n] - ts[k]));
                if (tr.Rotation) b.localRotation = Quaternion.Slerp(tr.Rot[k], tr.Rot[n], u);
                else b.localPosition = Vector3.Lerp(tr.Pos[k], tr.Pos[n], u);
            }

            // During a crossfade, each bone blends from the snapshot taken by Play toward the
            // newly sampled pose with smoothstep easing.
            if (a < 1f)
                foreach (var kv in _snapRot)
                {
                    kv.Key.localRotation = Quaternion.Slerp(kv.Value, kv.Key.localRotation, a);
                    kv.Key.localPosition = Vector3.Lerp(_snapPos[kv.Key], kv.Key.localPosition, a);
                }
        }

        private void Procedural(float dt)
        {
            if (_head == null) return;
            var axis = transform.right;

            // --- duck: crouch when a ceiling is close ---
            if (State != LocustState.Crawl && State != LocustState.Under)
            {
                const float NormalH = 4.0f;
                var clearance = NormalH;
                // Casts up to 4 units above the root along its up axis and ignores triggers.
                if (Physics.Raycast(transform.position + transform.up * 0.4f, transform.up,
                    out var roof, NormalH - 0.4f, SemiFunc.LayerMaskGetVisionObstruct(),
                    QueryTriggerInteraction.Ignore))
                    clearance = roof.distance + 0.4f;
                // Duck is 0 with 3.1 or more units of headroom and 1 at 1.9 or less; 2.5 units of
                // clearance gives 0.5.
                var low = Mathf.Clamp01((NormalH - 0.9f - clearance) / 1.2f);
                _duck = Mathf.Lerp(_duck, low, 1f - Mathf.Exp(-7f * dt));
                if (_duck > 0.01f && _spine != null && _chest != null && _neck != null)
                {
                    _spine.rotation = Quaternion.AngleAxis(_duck * 30f, axis) * _spine.rotation;
                    _chest.rotation = Quaternion.AngleAxis(_duck * 26f, axis) * _chest.rotation;
                    _neck.rotation = Quaternion.AngleAxis(-_duck * 34f, axis) * _neck.rotation;
                }
            }

            // --- twitch bursts: 2 frames at 12fps ---
            _twitchTimer -= dt;
            // A new burst waits until the last one finishes; the timer is re-armed at burst start,
            // 1 to 2 seconds apart in Frenzy and 2 to 4 otherwise.
            if (_twitchTimer <= 0f && _twitchFrames <= 0f)
            {
                _twitchFrames = 2f;
                _twitchStep = 0f;
                _twitchEuler = new Vector3(UnityEngine.Random.Range(-5f, 5f),
                    UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-7f, 7f));
                _twitchTimer = State == LocustState.Frenzy ? UnityEngine.Random.Range(1f, 2f)
                                                         : UnityEngine.Random.Range(2f, 4f);
            }
            if (_twitchFrames > 0f && _neck != null && _chest != null)
            {
                // The same offset is added each frame of the burst; this works only because Sample
                // resets local rotations first.
                _neck.localRotation *= Quaternion.Euler(_twitchEuler);
                _chest.localRotation *= Quaternion.Euler(_twitchEuler * 0.35f);
                _twitchStep += dt;
                if (_twitchStep >= 1f / 12f)
                {
                    _twitchStep = 0f;
                    _twitchFrames--;
                }
            }

            // --- look: how far and how fast it tracks depends on state ---
            var look = Quaternion.identity;
            // A crawling Locust only looks at its target when nearly still.
            if (LookAt.HasValue && (State != LocustState.Crawl ||
                Velocity.sqrMagnitude < 0.02f))
            {
                look = Quaternion.FromToRotation(
                    _head.rotation * _faceLocal, LookAt.Value - _head.position);
                // Caps how far the head may turn: 85 degrees for Kill and Under, 70 for Watch,
                // Peek and Stare, 40 otherwise.
                var cap = State == LocustState.Kill || State == LocustState.Under ? 85f
                    : State == LocustState.Watch || State == LocustState.Peek ||
                      State == LocustState.Stare ? 70f : 40f;
                look.ToAngleAxis(out var lang, out var laxis);
                if (lang > 180f) lang = 360f - lang;
                // Turns above the cap are scaled down, e.g. a 60-degree turn with cap 40 is
                // slerped by two thirds.
                if (lang > cap) look = Quaternion.Slerp(Quaternion.identity, look, cap / lang);
            }
            // _look persists between frames and eases toward the target, fastest in Kill and
            // slowest outside Kill and Stare.
            _look = Quaternion.Slerp(_look, look, 1f - Mathf.Exp(
                (State == LocustState.Kill ? -14f : State == LocustState.Stare ? -9f : -4f) * dt));
            _head.rotation = _look * _head.rotation;

            // --- slow tilt when it locks on ---
            _tiltTimer -= dt;
            // A flinch's tilt ends with its timer in the states that level the head.
            if (_tiltTimer <= 0f && State is LocustState.Peek or LocustState.Under) _tiltGoal = 0f;
            // Peek, Kill, Stare and Under keep their set tilt; other states pick a new goal every
            // 3.5 to 9 seconds.
            if (_tiltTimer <= 0f && State != LocustState.Peek && State != LocustState.Kill &&
                State != LocustState.Stare && State != LocustState.Under)
            {
                // Watch can tilt up to 88 degrees, while other states mostly level the head with a
                // small 12-degree lean.
                var table = State == LocustState.Watch
                    ? new float[] { 0f, 20f, -20f, 70f, -75f, 88f }
                    : new float[] { 0f, 0f, 0f, 12f, -12f };
                var g = table[UnityEngine.Random.Range(0, table.Length)];
                // hard shifts chatter
                if (Mathf.Abs(g - _tiltGoal) > 30f) PlayVoice("tilt", 0.9f);
                _tiltGoal = g;
                _tiltTimer = UnityEngine.Random.Range(3.5f, 9f);
            }
            // Tilt moves at most 540 degrees per second about the face direction, so even an
            // 88-degree change takes about 0.16 seconds.
            _tilt = Mathf.MoveTowards(_tilt, _tiltGoal, 540f * dt);
            if (Mathf.Abs(_tilt) > 0.1f)
                _head.rotation = Quaternion.AngleAxis(_tilt, _head.rotation * _faceLocal) * _head.rotation;
        }

        // ---- hit reaction + banish -----------------------------------
        private void Recoil(float dt)
        {
            var d = Vector3.zero;
            if (_flinch > 0f)
            {
                _flinch -= dt;
                // The backward push follows a sine over the 0.3 seconds, peaking at 0.25 units
                // halfway, while the spine bend eases from 25 degrees to none.
                d -= transform.forward * 0.25f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(_flinch / 0.3f));
                if (_spine != null)
                    _spine.rotation = Quaternion.AngleAxis(-25f * (_flinch / 0.3f), transform.right) * _spine.rotation;
            }

            if (State == LocustState.Banished)
            {
                // Sinking is capped at 6 units, with a small random jitter each frame.
                d += Vector3.down * Mathf.Min(Sink, 6f) + UnityEngine.Random.insideUnitSphere * 0.04f;
                if (Sink >= 99f) foreach (var r in _renderers) r.enabled = false;
            }

            if (d == Vector3.zero) return;
            // The world offset becomes a root-local offset, added to the rest position of each
            // direct child so the whole skeleton moves together.
            var local = transform.InverseTransformVector(d);
            foreach (Transform t in transform)
                if (_restPos.TryGetValue(t, out var rp)) t.localPosition = rp + local;
        }

        private void Audio(float dt)
        {
            _voiceTimer -= dt;
            if (_voiceTimer > 0f) return;
            // The timer is re-armed even in silent states, so ambient lines stay 9 to 18 seconds
            // apart.
            _voiceTimer = UnityEngine.Random.Range(9f, 18f);
            if (State == LocustState.Frenzy || State == LocustState.Kill ||
                State == LocustState.Crawl || State == LocustState.Banished) return;
            PlayVoice("lurk", 0.5f);
        }
    }
}
