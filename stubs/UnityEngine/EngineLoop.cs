// Stand-in for the Unity engine's player loop, Time and coroutines (own code; EngineLoop is a stand-in-only driver).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaled;
        internal static int s_frame;
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        /// <summary>
        /// Each frame advances by exactly FixedDeltaTime scaled by timeScale, so deltaTime is a
        /// fixed value here. Unity measures real frame time instead. smoothDeltaTime below also
        /// just returns this value, whereas Unity smooths it over frames.
        /// </summary>
        public static float deltaTime => EngineLoop.FixedDeltaTime * timeScale;
        public static float smoothDeltaTime => deltaTime;
        public static float unscaledTime => (float)s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        public static float unscaledDeltaTime => EngineLoop.FixedDeltaTime;
        public static float fixedDeltaTime { get => EngineLoop.FixedDeltaTime; set => EngineLoop.FixedDeltaTime = value; }
        public static float fixedTime => (float)s_time;
        public static float fixedUnscaledTime => (float)s_unscaled;
        public static float fixedUnscaledDeltaTime => EngineLoop.FixedDeltaTime;
        /// <summary>
        /// This is simulated unscaled time that advances FixedDeltaTime per Step. Unlike Unity, it
        /// is not read from the wall clock, so WaitForSecondsRealtime counts stepped time too.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static float timeSinceLevelLoad => (float)s_time;
        public static int frameCount => s_frame;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// The value is only stored; no frame here reads it. Unity caps deltaTime by it.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep => EngineLoop.s_phase == EngineLoop.Phase.Fixed;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get { if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime; bool w = Time.realtimeSinceStartup < m_until; if (!w) m_until = -1f; return w; }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_p; public WaitUntil(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => !m_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_p; public WaitWhile(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => m_p(); }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress is only ever 0 or 1. Unity reports intermediate values while loading.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        /// <summary>
        /// Adding a handler calls it at once, even when isDone is false, and removing one does
        /// nothing. Unity raises the event when the operation completes.
        /// </summary>
        public event Action<AsyncOperation> completed { add { value?.Invoke(this); } remove { } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal string m_method;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal double m_until;
        internal int m_waitFrame;
        internal EngineLoop.Phase m_waitPhase;
        internal bool m_done;
    }

    public static class EngineLoop
    {
        public static float FixedDeltaTime = 0.02f;
        internal enum Phase { None, Start, Fixed, FixedCoroutines, Update, Coroutines, Late, EndOfFrame, Destroy }
        internal static Phase s_phase;
        static int s_seq;
        static readonly List<MonoBehaviour> s_fixed = new List<MonoBehaviour>(), s_update = new List<MonoBehaviour>(), s_late = new List<MonoBehaviour>();
        static List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        sealed class InvokeEntry { public MonoBehaviour mb; public string name; public MethodInfo method; public double time; public float rate; public bool dead; }
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly List<(Object obj, double due)> s_destroy = new List<(Object, double)>();

        /// <summary>
        /// Each call runs one frame with exactly one FixedUpdate pass and one physics step of
        /// FixedDeltaTime. In Unity, fixed updates may run zero or several times per frame,
        /// depending on measured time.
        /// </summary>
        public static void Step()
        {
            float dt = FixedDeltaTime;
            Time.s_frame++;
            Time.s_time += dt * Time.timeScale;
            Time.s_unscaled += dt;
            s_phase = Phase.Start; RunStarts();
            s_phase = Phase.Fixed;
            foreach (MonoBehaviour mb in s_fixed.ToArray()) if (Ready(mb)) Messages.Call(mb, mb.m_info.FixedUpdate);
            Guard(() => Physics.FixedStep(dt * Time.timeScale));
            s_phase = Phase.FixedCoroutines; RunCoroutines(Phase.FixedCoroutines);
            s_phase = Phase.Start; RunStarts();
            s_phase = Phase.Update;
            foreach (MonoBehaviour mb in s_update.ToArray()) if (Ready(mb)) Messages.Call(mb, mb.m_info.Update);
            s_phase = Phase.Coroutines; RunCoroutines(Phase.Coroutines);
            RunInvokes();
            Guard(() => Animator.UpdateAll(dt * Time.timeScale));
            s_phase = Phase.Late;
            foreach (MonoBehaviour mb in s_late.ToArray()) if (Ready(mb)) Messages.Call(mb, mb.m_info.LateUpdate);
            s_phase = Phase.EndOfFrame; RunCoroutines(Phase.EndOfFrame);
            s_phase = Phase.Destroy; RunDestroys();
            s_phase = Phase.None;
        }
        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }
        public static void RunFor(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / FixedDeltaTime - 1e-4);
            Step(Math.Max(0, n));
        }
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_roots.ToArray()) Guard(() => { if (!go.m_destroyed) go.DestroyNow(); });
            GameObject.s_roots.Clear();
            s_fixed.Clear(); s_update.Clear(); s_late.Clear(); s_startQueue.Clear();
            s_coroutines.Clear(); s_invokes.Clear(); s_destroy.Clear();
            Collider.s_all.Clear(); Rigidbody.s_all.Clear(); Physics.s_ignored.Clear(); Physics.s_pairs.Clear();
            Animator.s_all.Clear(); Camera.s_cameras.Clear();
            Object.s_all = new System.Runtime.CompilerServices.ConditionalWeakTable<Object, object>();
            Time.s_time = 0; Time.s_unscaled = 0; Time.s_frame = 0; Time.timeScale = 1f;
            FixedDeltaTime = 0.02f;
            Random.InitState(Random.DefaultSeed);
            s_phase = Phase.None;
        }

        static void Guard(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        static bool Ready(MonoBehaviour mb) => mb.m_started && mb.m_enabledActive && !mb.m_destroyed;

        internal static void Register(MonoBehaviour mb)
        {
            mb.m_info = Messages.For(mb.GetType());
            mb.m_seq = ++s_seq;
            mb.m_registered = true;
            if (mb.m_info.FixedUpdate != null) Insert(s_fixed, mb);
            if (mb.m_info.Update != null) Insert(s_update, mb);
            if (mb.m_info.LateUpdate != null) Insert(s_late, mb);
        }
        static int Compare(MonoBehaviour a, MonoBehaviour b) { int c = a.m_info.Order.CompareTo(b.m_info.Order); return c != 0 ? c : a.m_seq.CompareTo(b.m_seq); }
        static void Insert(List<MonoBehaviour> list, MonoBehaviour mb)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (Compare(list[mid], mb) <= 0) lo = mid + 1; else hi = mid; }
            list.Insert(lo, mb);
        }
        static void Remove(List<MonoBehaviour> list, MonoBehaviour mb)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (Compare(list[mid], mb) < 0) lo = mid + 1; else hi = mid; }
            if (lo < list.Count && ReferenceEquals(list[lo], mb)) list.RemoveAt(lo);
            else { int i = list.FindIndex(x => ReferenceEquals(x, mb)); if (i >= 0) list.RemoveAt(i); }
        }
        internal static void Unregister(MonoBehaviour mb)
        {
            if (!mb.m_registered) return;
            mb.m_registered = false;
            if (mb.m_info.FixedUpdate != null) Remove(s_fixed, mb);
            if (mb.m_info.Update != null) Remove(s_update, mb);
            if (mb.m_info.LateUpdate != null) Remove(s_late, mb);
        }
        internal static void QueueStart(MonoBehaviour mb) => s_startQueue.Add(mb);
        static void RunStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var batch = s_startQueue; s_startQueue = new List<MonoBehaviour>();
                batch.Sort(Compare);
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.m_destroyed || mb.m_started || !mb.m_enabledActive) continue;
                    mb.m_started = true;
                    Messages.Call(mb, mb.m_info.Start);
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, double due)
        {
            if (obj is GameObject || obj is Component) s_destroy.Add((obj, due));
            else obj.DestroyNow();
        }
        static void RunDestroys()
        {
            if (s_destroy.Count == 0) return;
            double now = Time.s_time + 1e-9;
            var due = s_destroy.Where(d => d.due <= now).ToList();
            s_destroy.RemoveAll(d => d.due <= now);
            foreach (var d in due) if (d.obj) Guard(() => d.obj.DestroyNow());
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner || !owner.m_gameObject.m_activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner, m_root = routine, m_method = method };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }
        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_owner); Finish(co); return; }
                if (co.m_done) return;
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.m_stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_done) continue;
                if (y is CustomYieldInstruction cy && !SafeKeepWaiting(cy)) continue;
                co.m_wait = y;
                co.m_waitFrame = Time.s_frame;
                co.m_waitPhase = s_phase;
                if (y is WaitForSeconds ws) co.m_until = Time.s_time + ws.m_Seconds;
                return;
            }
        }
        static void Finish(Coroutine co)
        {
            co.m_done = true; s_coroutines.Remove(co);
            foreach (Coroutine w in s_coroutines.ToArray()) if (!w.m_done && ReferenceEquals(w.m_wait, co)) { w.m_wait = null; Advance(w); }
        }
        static bool Resumable(Coroutine co, Phase phase)
        {
            object w = co.m_wait;
            bool later = Time.s_frame > co.m_waitFrame;
            switch (w)
            {
                case WaitForFixedUpdate _: return phase == Phase.FixedCoroutines && (later || co.m_waitPhase == Phase.Fixed);
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame && (later || co.m_waitPhase < Phase.EndOfFrame && co.m_waitPhase != Phase.None);
            }
            if (phase != Phase.Coroutines) return false;
            switch (w)
            {
                case WaitForSeconds _: return later && Time.s_time + 1e-6 >= co.m_until;
                case Coroutine c: return c.m_done;
                case CustomYieldInstruction cy: return later && !SafeKeepWaiting(cy);
                case AsyncOperation op: return later && op.isDone;
                default: return later;
            }
        }
        static bool SafeKeepWaiting(CustomYieldInstruction cy) { try { return cy.keepWaiting; } catch (Exception e) { Debug.LogException(e); return false; } }
        static void RunCoroutines(Phase phase)
        {
            if (s_coroutines.Count == 0) return;
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!co.m_owner || !co.m_owner.m_gameObject.m_activeInHierarchy) { Finish(co); continue; }
                if (Resumable(co, phase)) Advance(co);
            }
        }
        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
                if (ReferenceEquals(co.m_owner, owner) && (match == null || match(co))) Finish(co);
        }

        internal static void AddInvoke(MonoBehaviour mb, string name, float time, float rate)
        {
            MethodInfo mi = Messages.Find(mb.GetType(), name, null);
            if (mi == null || mi.GetParameters().Length != 0) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + name + " couldn't be called."); return; }
            s_invokes.Add(new InvokeEntry { mb = mb, name = name, method = mi, time = Time.s_time + Math.Max(0f, time), rate = rate });
        }
        internal static void CancelInvokes(MonoBehaviour mb, string name)
        {
            foreach (InvokeEntry e in s_invokes) if (ReferenceEquals(e.mb, mb) && (name == null || e.name == name)) e.dead = true;
            s_invokes.RemoveAll(e => e.dead);
        }
        internal static bool IsInvoking(MonoBehaviour mb, string name) => s_invokes.Any(e => !e.dead && ReferenceEquals(e.mb, mb) && (name == null || e.name == name));
        static void RunInvokes()
        {
            if (s_invokes.Count == 0) return;
            double now = Time.s_time + 1e-6;
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (e.dead) continue;
                if (e.mb.m_destroyed) { e.dead = true; continue; }
                if (e.time > now || !e.mb.m_gameObject.m_activeInHierarchy) continue;
                if (e.rate > 0f) e.time += e.rate; else e.dead = true;
                Messages.Call(e.mb, e.method);
            }
            s_invokes.RemoveAll(e => e.dead);
        }
    }
}
