/*
 * Lets code await a SynchronizationContext, chiefly the one captured at Unity load, to continue an
 * async method on it. The awaiter finishes at once when already on that context; otherwise it
 * posts the continuation there.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace IxsaRa.AsyncTextures.Utils
{
    internal static class MainThreadRegister
    {
        static SynchronizationContext _Context;
        /// <summary>
        /// Before OnInit runs, this falls back to the calling thread's current context.
        /// </summary>
        public static SynchronizationContext Context => _Context ?? SynchronizationContext.Current;

        [RuntimeInitializeOnLoadMethod]
        public static void OnInit()
        {
            _Context = SynchronizationContext.Current;
        }

        public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context)
        {
            return new SynchronizationContextAwaiter(context);
        }
    }

    internal struct SynchronizationContextAwaiter : INotifyCompletion
    {
        readonly SynchronizationContext _context;

        public SynchronizationContextAwaiter(SynchronizationContext context)
        {
            _context = context;
        }

        public bool IsCompleted => _context == SynchronizationContext.Current;

        /// <summary>
        /// The continuation travels as state, so one static callback serves every await.
        /// </summary>
        public void OnCompleted(System.Action continuation) => _context.Post(_postCallback, continuation);

        static readonly SendOrPostCallback _postCallback = state => ((System.Action)state)();
        public void GetResult()
        {
            // NOOP
        }
    }
}
