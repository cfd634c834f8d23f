// Stand-in for Unity's player loop (not the real engine): the host calls PlayerLoop.RunFrame once per frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Drives the engine stand-in. The host (stubs/Player, tests) calls <see cref="Initialize"/> once on its main thread,
    /// then <see cref="RunFrame"/> per frame, and <see cref="Shutdown"/> at the end. One frame: time, input update, Start,
    /// EarlyUpdate hooks, Update, coroutines, await continuations, Start of new behaviours, LateUpdate, canvas update,
    /// WaitForEndOfFrame coroutines, deferred Destroy.</summary>
    public static partial class PlayerLoop
    {
        sealed class Entry
        {
            public Behaviour behaviour;
            public Action update, lateUpdate;
            public int order;
            public long sequence;
        }

        static readonly List<Entry> s_Entries = new List<Entry>();
        static bool s_EntriesDirty;
        static long s_Sequence;
        static List<Behaviour> s_PendingStarts = new List<Behaviour>();
        static readonly List<Object> s_PendingDestroys = new List<Object>();
        static MainThreadContext s_Context;

        /// <summary>Runs before the behaviours' Update (input devices, event system feeding).</summary>
        public static event Action EarlyUpdate;

        public static bool isInitialized => s_Context != null;
        public static int mainThreadId { get; private set; }

        /// <summary>Installs the main-thread SynchronizationContext on the calling thread: await continuations resume in the frame loop.</summary>
        public static void Initialize()
        {
            if (s_Context == null) s_Context = new MainThreadContext();
            mainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        public static void RunFrame()
        {
            if (s_Context == null) Initialize();
            Time.BeginFrame();
            Application.FlushThreadLogs();
            InputUpdate();
            RunStarts();
            EarlyUpdate?.Invoke();
            RunPhase(false);
            CoroutineRunner.ResumeUpdatePhase();
            s_Context.Pump();
            RunStarts();
            RunPhase(true);
            Canvas.ForceUpdateCanvases();
            CoroutineRunner.ResumeEndOfFrame();
            ProcessDestroys();
        }

        /// <summary>Application quit: OnApplicationQuit to every behaviour, then the whole scene is destroyed (OnDisable, OnDestroy).</summary>
        public static void Shutdown()
        {
            foreach (MonoBehaviour mb in ObjectRegistry.Enumerate<MonoBehaviour>(false)) Lifecycle.InvokeMagic(mb, "OnApplicationQuit");
            foreach (GameObject go in ObjectRegistry.AllGameObjects())
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null) Lifecycle.Destroy(go);
            ProcessDestroys();
        }

        /// <summary>Unity's EarlyUpdate input step (the ui helper implements it: InputSystem.Update()).</summary>
        static partial void InputUpdate();

        // ---- engine-internal ----
        internal static void Register(Behaviour b)
        {
            // Only Update and LateUpdate are bound, so this loop never calls FixedUpdate or OnGUI
            // methods, unlike Unity, which calls them on each fixed step and GUI event.
            Action update = Bind(b, "Update"), late = Bind(b, "LateUpdate");
            if (update == null && late == null) return;
            s_Entries.Add(new Entry { behaviour = b, update = update, lateUpdate = late, order = b.m_ExecutionOrder, sequence = s_Sequence++ });
            s_EntriesDirty = true;
        }

        static Action Bind(Behaviour b, string name)
        {
            var m = Lifecycle.FindMethod(b.GetType(), name, 0);
            return m == null || m.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, m);
        }

        internal static void QueueStart(Behaviour b) => s_PendingStarts.Add(b);
        internal static void QueueDestroy(Object obj) => s_PendingDestroys.Add(obj);
        internal static void DestroyNow(Object obj) { Lifecycle.Destroy(obj); CleanEntries(); }

        static void RunStarts()
        {
            while (s_PendingStarts.Count > 0)
            {
                List<Behaviour> batch = s_PendingStarts;
                s_PendingStarts = new List<Behaviour>();
                foreach (Behaviour b in batch.OrderBy(x => x.m_ExecutionOrder)) Lifecycle.RunStart(b);
            }
        }

        static void RunPhase(bool late)
        {
            if (s_EntriesDirty)
            {
                s_Entries.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.sequence.CompareTo(b.sequence));
                s_EntriesDirty = false;
            }
            foreach (Entry e in s_Entries.ToArray())
            {
                Action call = late ? e.lateUpdate : e.update;
                Behaviour b = e.behaviour;
                if (call == null || b.m_Destroyed || !b.m_EnabledCalled || !b.m_Started) continue;
                try { call(); }
                catch (Exception ex) { Debug.LogException(ex, b); }
            }
        }

        static void ProcessDestroys()
        {
            while (s_PendingDestroys.Count > 0)
            {
                Object[] batch = s_PendingDestroys.ToArray();
                s_PendingDestroys.Clear();
                foreach (Object obj in batch) Lifecycle.Destroy(obj);
            }
            CleanEntries();
        }

        static void CleanEntries() => s_Entries.RemoveAll(e => e.behaviour.m_Destroyed);

        /// <summary>The main thread's SynchronizationContext: posted callbacks run when the frame loop pumps them.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == mainThreadId) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                m_Queue.Enqueue((s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state));
                done.Wait();
                if (error != null) throw error;
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                int count = m_Queue.Count;
                SynchronizationContext previous = Current;
                if (!ReferenceEquals(previous, this)) SetSynchronizationContext(this);
                while (count-- > 0 && m_Queue.TryDequeue(out var item))
                {
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                if (!ReferenceEquals(previous, this)) SetSynchronizationContext(previous);
            }
        }
    }

    /// <summary>Runs coroutines: a stack of IEnumerators per coroutine, resumed by what they yield.</summary>
    internal static class CoroutineRunner
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Running.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.m_Wait = null;
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return; // stopped from inside
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                c.m_YieldFrame = Time.frameCount;
                switch (yielded)
                {
                    case WaitForSecondsRealtime r: c.m_WaitUntil = Time.realtimeSinceStartupAsDouble + r.waitTime; break;
                    case Coroutine other when !other.m_Done: other.m_Waiters.Add(c); break;
                    case Coroutine _: yielded = null; break;
                }
                c.m_Wait = yielded;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            c.m_Owner.m_Coroutines.Remove(c);
            s_Running.Remove(c);
            Coroutine[] waiters = c.m_Waiters.ToArray();
            c.m_Waiters.Clear();
            foreach (Coroutine w in waiters) if (!w.m_Done && ReferenceEquals(w.m_Wait, c)) Step(w);
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            c.m_Owner.m_Coroutines.Remove(c);
            s_Running.Remove(c);
            foreach (Coroutine w in c.m_Waiters) if (!w.m_Done && ReferenceEquals(w.m_Wait, c)) w.m_Wait = null;
            c.m_Waiters.Clear();
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in owner.m_Coroutines.ToArray()) Stop(c);
        }

        /// <summary>After Update: coroutines waiting on null (from an earlier frame), a time, or an AsyncOperation.</summary>
        internal static void ResumeUpdatePhase()
        {
            int frame = Time.frameCount;
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done) continue;
                bool ready;
                switch (c.m_Wait)
                {
                    case WaitForEndOfFrame _: case Coroutine _: ready = false; break;
                    case WaitForSecondsRealtime _: ready = Time.realtimeSinceStartupAsDouble >= c.m_WaitUntil; break;
                    case AsyncOperation op: ready = op.isDone; break;
                    default: ready = c.m_YieldFrame < frame; break;
                }
                if (ready) Step(c);
            }
        }

        internal static void ResumeEndOfFrame()
        {
            foreach (Coroutine c in s_Running.ToArray())
                if (!c.m_Done && c.m_Wait is WaitForEndOfFrame) Step(c);
        }
    }
}
