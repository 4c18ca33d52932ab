// Stand-in for Unity's coroutine machinery (Unity engine): Coroutine, YieldInstruction and the yield types.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        internal enum Wait { Frame, Seconds, EndOfFrame, FixedUpdate, Custom, Operation, Routine }
        internal Wait wait;
        float resumeTime;
        object waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            methodName = routine.GetType().Name;
            int open = methodName.IndexOf('<'), close = methodName.IndexOf('>');
            if (open >= 0 && close > open) methodName = methodName.Substring(open + 1, close - open - 1);
            stack.Push(routine);
        }

        internal void Stop() { finished = true; stack.Clear(); }

        /// <summary>True when this coroutine may resume in the given phase.</summary>
        internal bool Ready(Wait phase)
        {
            if (finished) return false;
            switch (wait)
            {
                case Wait.Frame: return phase == Wait.Frame;
                case Wait.Seconds: return phase == Wait.Frame && Time.time >= resumeTime;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.FixedUpdate: return phase == Wait.FixedUpdate;
                case Wait.Custom: return phase == Wait.Frame && !((IEnumerator)waitingOn).MoveNext();
                case Wait.Operation: return phase == Wait.Frame && ((AsyncOperation)waitingOn).isDone;
                case Wait.Routine: return phase == Wait.Frame && ((Coroutine)waitingOn).finished;
            }
            return false;
        }

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Advance()
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    break;
                }
                if (finished) return;
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: wait = Wait.Frame; return;
                    case WaitForSeconds s: wait = Wait.Seconds; resumeTime = Time.time + s.seconds; return;
                    case WaitForEndOfFrame _: wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: wait = Wait.FixedUpdate; return;
                    case CustomYieldInstruction c: if (!c.keepWaiting) continue; wait = Wait.Custom; waitingOn = c; return;
                    case AsyncOperation op: if (op.isDone) continue; wait = Wait.Operation; waitingOn = op; return;
                    case Coroutine co: if (co.finished) continue; wait = Wait.Routine; waitingOn = co; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: wait = Wait.Frame; return;
                }
            }
            finished = true;
            owner?.coroutines.Remove(this);
        }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        public bool isDone { get => done; internal set => done = value; }
        /// <summary>
        /// Progress here is only 0 or 1; Unity also reports values in between while the operation
        /// runs.
        /// </summary>
        public virtual float progress => done ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// A handler added after Complete has run is not called here; Unity calls a handler added
        /// to an already completed operation at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        /// <summary>Marks the operation done; the completed event fires on the main thread.</summary>
        internal void Complete()
        {
            done = true;
            StandIn.Player.Post(() => completed?.Invoke(this));
        }
    }
}
