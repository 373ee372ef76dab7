using System.Collections.Generic;

namespace BuildPieceSwap.Core
{
    /// <summary>
    /// Which replacement is selected for the hovered source, and which one was last confirmed for
    /// each source.
    /// </summary>
    public sealed class SelectionState
    {
        readonly Dictionary<int, int> confirmed = new Dictionary<int, int>();
        int source, selected;

        /// <summary>
        /// Keeps the selection while the same source is hovered and its target is still offered;
        /// otherwise starts at the target last confirmed for the source, else at the first option.
        /// 0 when there is no option.
        /// </summary>
        public int Selected(int source, IReadOnlyList<int> options)
        {
            if (options.Count == 0) { this.source = source; return selected = 0; }
            if (source == this.source && selected != 0 && Contains(options, selected)) return selected;
            this.source = source;
            return selected = confirmed.TryGetValue(source, out int last) && Contains(options, last) ? last : options[0];
        }

        /// <summary>Moves step places through the options, wrapping both ways.</summary>
        public int Scroll(int source, IReadOnlyList<int> options, int step)
        {
            int current = Selected(source, options);
            if (current == 0) return 0;
            int index = IndexOf(options, current), count = options.Count;
            return selected = options[((index + step) % count + count) % count];
        }

        /// <summary>Returns the selection and remembers it for the source.</summary>
        public int Confirm(int source, IReadOnlyList<int> options)
        {
            int current = Selected(source, options);
            if (current != 0) confirmed[source] = current;
            return current;
        }

        public void EndPreview() { source = 0; selected = 0; }
        public void LeaveHammer() { EndPreview(); confirmed.Clear(); }

        static bool Contains(IReadOnlyList<int> options, int value) => IndexOf(options, value) >= 0;
        static int IndexOf(IReadOnlyList<int> options, int value)
        {
            for (int i = 0; i < options.Count; i++) if (options[i] == value) return i;
            return -1;
        }
    }
}
