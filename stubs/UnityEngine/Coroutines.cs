// Stand-in for the Unity engine: coroutines and the things a coroutine can wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the engine's wait objects.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Waits this many seconds of game time (at least one frame).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Waits this many seconds of Time.realtimeSinceStartup (at least one frame).</summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    /// <summary>Waits until the predicate is true; checked at once and then once a frame.</summary>
    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }
    }

    /// <summary>Something that finishes later; a coroutine yielding it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>Overridden by real operations; the bare base counts as finished.</summary>
        public virtual bool isDone => true;
    }

    /// <summary>
    /// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested, to its end,
    /// before the one that yielded it goes on) and what the top one waits for.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Func<bool> waitFor;

        /// <summary>Ended: ran out, was stopped, threw, or its object went.</summary>
        internal bool finished;

        /// <summary>
        /// Where it stands among the waiting coroutines, as the engine keeps them: by the time its
        /// wait falls due (the time it began waiting, or for WaitForSeconds the time it ends), then
        /// by the order in which they began waiting. A wait checked every frame begins again each
        /// frame.
        /// </summary>
        private float dueTime;
        private long queued;
        private static long queueCount;

        internal static int ByDue(Coroutine a, Coroutine b)
        {
            int byTime = a.dueTime.CompareTo(b.dueTime);
            return byTime != 0 ? byTime : a.queued.CompareTo(b.queued);
        }

        private void Queue(float due)
        {
            dueTime = due;
            queued = ++queueCount;
        }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            finished = true;
            stack.Clear();
            waitFor = null;
        }

        /// <summary>Runs until the coroutine waits on something not yet ready, or ends.</summary>
        internal void Run()
        {
            while (!finished)
            {
                if (owner.destroyed)
                {
                    Stop();
                    return;
                }
                if (waitFor != null)
                {
                    bool ready;
                    try
                    {
                        ready = waitFor();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        Stop();
                        return;
                    }
                    if (!ready)
                    {
                        // What was yielded is still the top's Current while it waits.
                        if (stack.Peek().Current is YieldInstruction and not WaitForSeconds) Queue(Time.time);
                        return;
                    }
                    waitFor = null;
                }
                IEnumerator top = stack.Peek();
                try
                {
                    bool more = top.MoveNext();
                    if (finished) return;
                    if (!more)
                    {
                        stack.Pop();
                        if (stack.Count == 0) Stop();
                        continue;
                    }
                    waitFor = WaitFor(top.Current);
                    if (waitFor != null) Queue(top.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
            }
        }

        /// <summary>What to wait for before the next step; null goes on at once.</summary>
        private Func<bool> WaitFor(object yielded)
        {
            int frame = Time.frameCount;
            switch (yielded)
            {
                case IEnumerator nested:
                    stack.Push(nested);
                    return null;
                case WaitForSeconds w:
                    float until = Time.time + w.seconds;
                    return () => Time.frameCount > frame && Time.time >= until;
                case WaitForSecondsRealtime r:
                    float realUntil = Time.realtimeSinceStartup + r.seconds;
                    return () => Time.frameCount > frame && Time.realtimeSinceStartup >= realUntil;
                case WaitUntil u:
                    return u.predicate() ? null : u.predicate;
                case Coroutine other:
                    return other.finished ? null : () => other.finished;
                case AsyncOperation op:
                    return op.isDone ? null : () => op.isDone;
                default:
                    // null and anything else: the next frame.
                    return () => Time.frameCount > frame;
            }
        }
    }
}
