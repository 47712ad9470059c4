/*
 * Holds one mod's identifying strings, settings and data; every string property starts non-null.
 */
using System;
using System.Collections.Generic;

namespace MphRecomp.Replay
{
    public sealed class ReplayMod
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
        public string Sha { get; set; } = "";
        /// <summary>
        /// Ordinal comparison keeps key order culture-independent and case-sensitive.
        /// </summary>
        public SortedDictionary<string, string> Settings { get; } = new SortedDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts as the text {} rather than empty.
        /// </summary>
        public string Data { get; set; } = "{}";
    }
}
