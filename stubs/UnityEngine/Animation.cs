// Stand-in for Unity's Animator (keeps the state last played per layer), ParticleSystem (modules write into their system) and the constraints.
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    public class ParentConstraint : Behaviour { }
    public class PositionConstraint : Behaviour { }
}

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct AnimatorStateInfo
    {
        readonly string state;
        internal AnimatorStateInfo(string state) { this.state = state; }
        public bool IsName(string name) => state is not null && name == state;
    }

    public class Animator : Behaviour
    {
        readonly List<string> states = new();
        (Transform bone, Vector3 position, Quaternion rotation)[] pose = new (Transform, Vector3, Quaternion)[0];
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1;

        /// <summary>
        /// This stub ignores normalizedTime and only records the state name for the layer, unlike
        /// Unity, which starts the state at that point of its clip.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter(stateName, layer);

        /// <summary>
        /// This stub ignores the transition duration and offset and switches the state at once,
        /// unlike Unity, which blends into it over fixedTransitionDuration seconds.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0) =>
            Enter(stateName, layer);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new(layerIndex < states.Count ? states[layerIndex] : null);

        internal override void OnAwake()
        {
            var bones = GetComponentsInChildren<Transform>(true);
            pose = new (Transform, Vector3, Quaternion)[bones.Length - 1];
            for (int i = 1; i < bones.Length; i++) pose[i - 1] = (bones[i], bones[i].localPosition, bones[i].localRotation);
        }

        // The animation pass, between Update and LateUpdate: the bones take the pose again. The placeholder art has no
        // clips, so that is the pose they had when the animator awoke.
        internal void Animate()
        {
            foreach (var (bone, position, rotation) in pose)
                if (bone) (bone.localPosition, bone.localRotation) = (position, rotation);
        }

        void Enter(string state, int layer)
        {
            layer = Mathf.Max(layer, 0);
            while (states.Count <= layer) states.Add(null);
            states[layer] = state;
        }
    }

    public class ParticleSystem : Component
    {
        bool playOnAwake = true, loop = true, playing;
        float duration = 5;
        double playedAt;
        Burst[] bursts = new Burst[0];

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public bool isPlaying => playing && (loop || Time.timeAsDouble < playedAt + duration - Time.Tolerance);

        internal override void OnAwake()
        {
            if (playOnAwake) Play(false);
        }

        public void Play(bool withChildren = true)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                (ps.playing, ps.playedAt) = (true, Time.timeAsDouble);
        }

        public void Stop(bool withChildren = true)
        {
            foreach (var ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.playing = false;
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public int burstCount => ps.bursts.Length;
            public Burst GetBurst(int index) => ps.bursts[index];
            public void SetBurst(int index, Burst burst) => ps.bursts[index] = burst;
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct Burst
        {
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
    }
}
