// Stand-in for MelonLoader's coroutines: each frame steps every running coroutine once; a yielded
// enumerator runs to its end before its parent goes on.
using System.Collections;
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private static readonly List<Stack<IEnumerator>> _running = new();

        public static object Start(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            _running.Add(stack);
            return routine;
        }

        /// <summary>One frame: every coroutine runs up to its next plain yield.</summary>
        internal static void Step()
        {
            foreach (var stack in _running.ToArray())
            {
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    break;
                }
                if (stack.Count == 0) _running.Remove(stack);
            }
        }
    }
}
