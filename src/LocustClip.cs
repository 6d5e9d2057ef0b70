/*
 * Plain animation data: a named clip with a length and loop flag, holding per-bone tracks of time,
 * rotation and position arrays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLocust {
    internal sealed class LocustClip {
        public string Name;
        public float Length;
        public bool Loop;
        /// <summary>
        /// The list is created once and cannot be reassigned, so tracks are added to this instance.
        /// </summary>
        public readonly List<Track> Tracks = new List<Track>();

        internal sealed class Track {
            public string Bone;
            public bool Rotation;
            public float[] Times;
            public Quaternion[] Rot;
            public Vector3[] Pos;
        }
    }
}
