// Stand-in for the Unity engine's Animator: parameters and a one-layer state machine driven by triggers (own code, written from the plug-in's callers).
// States: a default state ("Idle"); SetTrigger(x) / Play(x) / CrossFade(x) make state x current, its normalizedTime runs 0->1
// over one second of frame time (scaled by speed), then the animator returns to the default state.
// IsTag: the plug-in asks IsTag("attack") to learn whether an attack animation (always reached by a trigger) is running,
// so every state entered by a trigger, Play or CrossFade other than the default carries the tag "attack"; the default state has none.
// Clip events: the clips carry none; instead a state entered by a trigger calls stateEvent once, half way through its run.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum HumanBodyBones { Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LastBone = 55 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        // Stand-in extra: the parameters an Animator using this controller starts with.
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
    }
    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public float time { get; set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_name, m_path, m_tag;
        internal float m_time, m_length, m_speed;
        internal bool m_loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_name || h == m_path; }
        public bool IsTag(string tag) => m_tag != 0 && Animator.StringToHash(tag) == m_tag;
        public int fullPathHash => m_path;
        public int nameHash => m_path;
        public int shortNameHash => m_name;
        public int tagHash => m_tag;
        public float normalizedTime => m_time;
        public float length => m_length;
        public float speed => m_speed;
        public bool loop => m_loop;
    }

    public class Animator : Behaviour
    {
        internal static readonly List<Animator> s_all = new List<Animator>();
        internal const string DefaultState = "Idle";
        static readonly Dictionary<int, string> s_hashNames = new Dictionary<int, string>();
        RuntimeAnimatorController m_controller;
        List<AnimatorControllerParameter> m_params = new List<AnimatorControllerParameter>();
        Dictionary<int, float> m_floats = new Dictionary<int, float>();
        Dictionary<int, int> m_ints = new Dictionary<int, int>();
        Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        Dictionary<int, bool> m_triggers = new Dictionary<int, bool>();
        string m_state = DefaultState;
        float m_time;
        string m_next; float m_fade, m_fadeTime;
        bool m_eventDue;
        // Stand-in extra: where a clip event would fire; the game stand-in sets it.
        public static Action<Animator> stateEvent;
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public int layerCount => 1;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set
            {
                m_controller = value;
                if (value != null)
                    foreach (var p in value.parameters)
                        if (!m_params.Any(x => x.name == p.name)) AddParameter(p.name, p.type, p.defaultFloat, p.defaultInt, p.defaultBool);
            }
        }
        public AnimatorControllerParameter[] parameters => m_params.ToArray();
        public int parameterCount => m_params.Count;
        public AnimatorControllerParameter GetParameter(int index) => m_params[index];
        // Stand-in extra: gives this animator a parameter as its controller would.
        public void AddParameter(string name, AnimatorControllerParameterType type, float defaultFloat = 0f, int defaultInt = 0, bool defaultBool = false)
        {
            m_params.Add(new AnimatorControllerParameter { name = name, type = type, defaultFloat = defaultFloat, defaultInt = defaultInt, defaultBool = defaultBool });
            int h = StringToHash(name);
            if (type == AnimatorControllerParameterType.Float) m_floats[h] = defaultFloat;
            else if (type == AnimatorControllerParameterType.Int) m_ints[h] = defaultInt;
            else if (type == AnimatorControllerParameterType.Bool) m_bools[h] = defaultBool;
        }

        /// <summary>
        /// This stub computes the hash itself, so its values need not match Unity's, and it turns
        /// null into the empty string. It also remembers each name, so NameOf can map a hash back
        /// to a name, which Unity does not offer.
        /// </summary>
        public static int StringToHash(string name)
        {
            if (name == null) name = "";
            uint h = 2166136261;
            foreach (char c in name) { h ^= c; h *= 16777619; }
            int r = (int)h;
            lock (s_hashNames) s_hashNames[r] = name;
            return r;
        }
        static string NameOf(int hash) { lock (s_hashNames) return s_hashNames.TryGetValue(hash, out string n) ? n : null; }

        public void SetFloat(string name, float value) => m_floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        /// <summary>
        /// Damping is ignored here, so the value is set at once; Unity instead moves the parameter
        /// toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        /// <summary>
        /// An unknown parameter reads as 0 here with no message, whereas Unity logs a warning that
        /// the parameter does not exist.
        /// </summary>
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => m_ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int v) ? v : 0;
        public void SetBool(string name, bool value) => m_bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) { m_triggers[id] = true; }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) { m_triggers.Remove(id); }

        /// <summary>
        /// The layer argument is ignored here, because every call acts on the single layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter(stateName, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter(NameOf(stateNameHash), float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        /// <summary>
        /// The time offset is ignored. In both CrossFade and CrossFadeInFixedTime the duration is
        /// counted in seconds of frame time, scaled by speed, whereas Unity reads a CrossFade
        /// duration as a fraction of the state's length.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Fade(stateName, normalizedTransitionDuration);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Fade(NameOf(stateHashName), normalizedTransitionDuration);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Fade(stateName, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Fade(NameOf(stateHashName), fixedTransitionDuration);
        static string Short(string n) { if (n == null) return null; int i = n.LastIndexOf('.'); return i >= 0 && n.StartsWith("Base Layer.") ? n.Substring(i + 1) : n; }
        void Enter(string state, float t) { if (state == null) return; m_state = Short(state); m_time = t; m_next = null; m_eventDue = false; }
        void Fade(string state, float duration)
        {
            if (state == null) return;
            if (duration <= 0f) { Enter(state, 0f); return; }
            m_next = Short(state); m_fade = 0f; m_fadeTime = duration;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(m_state, m_time);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_next != null ? Info(m_next, 0f) : default;
        public bool IsInTransition(int layerIndex) => m_next != null;
        AnimatorStateInfo Info(string state, float t)
        {
            bool def = state == DefaultState;
            return new AnimatorStateInfo
            {
                m_name = StringToHash(state), m_path = StringToHash("Base Layer." + state), m_tag = def ? 0 : StringToHash("attack"),
                m_time = t, m_length = 1f, m_speed = 1f, m_loop = def,
            };
        }
        /// <summary>
        /// This always gives null here, whereas Unity gives the bone's transform on a humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void Rebind()
        {
            m_state = DefaultState; m_time = 0f; m_next = null; m_eventDue = false; m_triggers.Clear();
            foreach (var p in m_params)
            {
                int h = StringToHash(p.name);
                if (p.type == AnimatorControllerParameterType.Float) m_floats[h] = p.defaultFloat;
                else if (p.type == AnimatorControllerParameterType.Int) m_ints[h] = p.defaultInt;
                else if (p.type == AnimatorControllerParameterType.Bool) m_bools[h] = p.defaultBool;
            }
        }

        public void Update(float deltaTime) => Advance(deltaTime);
        internal void Advance(float dt)
        {
            if (m_triggers.Count > 0)
            {
                int h = m_triggers.Keys.First();
                m_triggers.Remove(h);
                string n = NameOf(h);
                if (n != null) { Enter(n, 0f); m_eventDue = m_state != DefaultState; }
            }
            if (m_next != null)
            {
                m_fade += dt * speed;
                if (m_fade >= m_fadeTime) { m_state = m_next; m_time = 0f; m_next = null; m_eventDue = false; }
            }
            m_time += dt * speed;
            if (m_eventDue && m_time >= 0.5f) { m_eventDue = false; stateEvent?.Invoke(this); }
            if (m_state != DefaultState && m_time >= 1f) { m_state = DefaultState; m_time = 0f; }
        }
        internal static void UpdateAll(float dt)
        {
            foreach (Animator a in s_all.ToArray())
                if (!a.m_destroyed && a.m_enabled && a.m_gameObject.m_activeInHierarchy) a.Advance(dt);
        }
        internal override void OnAdded() { s_all.Add(this); }
        internal override void AfterClone() => Rebind();
        internal override void MarkDestroyed() { base.MarkDestroyed(); s_all.Remove(this); }
    }

}
