// Stand-in for MelonLoader's coroutines: each frame steps every running coroutine once; a yielded
// enumerator runs to its end before its parent goes on, and a WaitForSeconds holds it that long.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            internal readonly Stack<IEnumerator> Stack = new();
            internal float WakeAt;
        }

        private static readonly List<Routine> _running = new();

        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            r.Stack.Push(routine);
            _running.Add(r);
            return routine;
        }

        /// <summary>One frame: every coroutine that is not waiting runs up to its next yield.</summary>
        internal static void Step()
        {
            foreach (var r in _running.ToArray())
            {
                if (Time.time < r.WakeAt) continue;
                while (r.Stack.Count > 0)
                {
                    var top = r.Stack.Peek();
                    if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { r.Stack.Push(nested); continue; }
                    if (top.Current is WaitForSeconds w) r.WakeAt = Time.time + w.Seconds;
                    break;
                }
                if (r.Stack.Count == 0) _running.Remove(r);
            }
        }
    }
}
