/*
 * Numbers a step-0 snapshot's objects by their index, and the other reference-type objects it
 * reaches (leaves) by the order they are found; KeyframeWriter and KeyframeLoader both use this
 * numbering to name objects in a file. The constructor finds leaves by walking the copied static
 * values, the object fields and any array elements that can hold references, and then the
 * registered leaf pools. It also computes a Signature that the loader compares to tell whether a
 * file was made against the same step-0 state. Describe lists the same numbering for diagnosis.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;

// Keyframes: a snapshot written to a file, so a replay can start from it instead of from the beginning. A file refers to
// the objects of a step-0 snapshot (the base) by index and to the objects it reaches that aren't walked (leaves) by their
// number, and declares the objects made since.

namespace MphRecomp.Replay;

public sealed partial class SimSnapshot {

    public sealed class KeyframeBase {
        public readonly SimSnapshot Snap;

        // Objects the step-0 walk reached but didn't copy, numbered in the order they were found.
        internal readonly List<object> Leaves = [];
        /// <summary>
        /// Maps a leaf to its number by reference identity. The Leaf helper relies on TryAdd, so a
        /// leaf reached twice keeps its first number.
        /// </summary>
        internal readonly Dictionary<object, int> LeafIndex = new(ReferenceEqualityComparer.Instance);
        public ulong Signature { get; }
        public int ObjectCount => Snap._objects.Length;
        public int LeafCount => Leaves.Count;
        public int Step => Snap.Step;
        /// <summary>
        /// Maps each step-0 object to its position in Snap._objects by reference. When the writer
        /// finds an object here, it writes only its index.
        /// </summary>
        internal readonly Dictionary<object, int> Index;

        // step-0 dictionaries and hash sets, rehashed after a load that touched them
        internal readonly List<object> Hashed = [];
        public KeyframeBase(SimSnapshot step0) {
            Snap = step0;
            Index = new(step0._objects.Length, ReferenceEqualityComparer.Instance);
            // Strings and boxed values never become leaves, because the writer writes those by
            // value. Objects already in the base are referred to by index instead.
            void Leaf(object p) { if (p is not string && !p.GetType().IsValueType && !Index.ContainsKey(p)
                && LeafIndex.TryAdd(p, Leaves.Count)) Leaves.Add(p); }
            for (int i = 0; i < step0._objects.Length; i++) Index[step0._objects[i]] = i;
            ulong h = 14695981039346656037;
            foreach ((FieldInfo f, object? v) in step0._statics) ForEachRef(f.FieldType, v, Leaf);
            for (int i = 0; i < step0._objects.Length; i++) {
                object o = step0._objects[i];
                Type t = o.GetType();
                // The signature mixes each object's type and each array's length, then the leaves' types and the static count.
                Dx(t.FullName ?? t.Name, ref h);
                // The base's dictionaries and hash sets are remembered here so the loader can
                // rebuild their buckets after overwriting them.
                if (HashInfo.For(t) is not null) Hashed.Add(o);
                TypeInfo info = Info(t);

                if (step0._arrays[i] is Array arr) {
                    int len = arr.Length;
                    Dx(len.ToString(), ref h);
                    // Arrays whose elements hold no references (ElementSize > 0) can't reach a
                    // leaf, so their elements are not visited.
                    if (info.ElementSize <= 0)
                        foreach (object? c in arr) ForEachRef(t.GetElementType()!, c, Leaf);
                    continue;
                }
                object?[] vals = step0._fields[i];
                for (int j = 0; j < vals.Length; j++) if (info.RefField[j]) ForEachRef(info.Fields[j].FieldType, vals[j], Leaf);
            }
            // Leaf skips pool objects that are already in the base or already found. Pools
            // therefore only add leaves after every walked one, in the pools' order.
            foreach (Func<IEnumerable<object>> pool in KeyframeLeafPools) foreach (object o in pool()) Leaf(o);
            foreach (object o in Leaves) Dx(o.GetType().FullName ?? "?", ref h);
            int n = step0._statics.Length;
            Dx(n.ToString(), ref h);
            Signature = h;
        }

        internal object Obj(int id) => Snap._objects[id];

        // One line per object, leaf and static of the base, with where each object or leaf was first reached from.
        public IEnumerable<string> Describe() {
            // Each object or leaf is labelled with the first thing that reaches it, because TryAdd
            // keeps the first label. Statics are tried before objects, and labels look like
            // "s:Type.Field", "o3.Field" or "o3[]". Being an iterator, this map is only built once
            // enumeration starts.
            Dictionary<object, string> from = new(ReferenceEqualityComparer.Instance);
            foreach ((FieldInfo f, object? v) in Snap._statics) ForEachRef(f.FieldType, v, x => from.TryAdd(x, "s:" + f.DeclaringType?.Name + "." + f.Name));
            for (int i = 0; i < Snap._objects.Length; i++) {
                TypeInfo info = SimSnapshot.Info(Snap._objects[i].GetType());
                if (Snap._arrays[i] is Array arr) { if (info.ElementSize <= 0)
                            foreach (object? c in arr) ForEachRef(arr.GetType().GetElementType()!, c, x => from.TryAdd(x, $"o{i}[]")); }
                else { object?[] vals = Snap._fields[i];
                    for (int j = 0; j < vals.Length; j++) if (info.RefField[j]) ForEachRef(info.Fields[j].FieldType, vals[j], x => from.TryAdd(x, $"o{i}.{info.Fields[j].Name}")); }
            }
            for (int i = 0; i < Snap._objects.Length; i++) {
                object o = Snap._objects[i];
                yield return $"o{i} {o.GetType().FullName}" + (Snap._arrays[i] is Array a ? $" [{a.Length}]" : "")
                    + (from.TryGetValue(o, out string? p) ? " <- " + p : "");
            }
            for (int i = 0; i < Leaves.Count; i++) yield return $"l{i} {Leaves[i].GetType().FullName}"
                + (from.TryGetValue(Leaves[i], out string? s) ? " <- " + s : "");
            foreach ((FieldInfo f, _) in Snap._statics) yield return "s " + f.DeclaringType?.FullName + "." + f.Name;
        }

        /// <summary>
        /// Folds a string into h one character at a time by xor then multiply. It then folds in 255
        /// the same way as a terminator, so "ab" followed by "c" hashes differently from "a"
        /// followed by "bc".
        /// </summary>
        internal static void Dx(string s, ref ulong h) { foreach (char c in s) { h ^= c; h *= 1099511628211; } h ^= 255; h *= 1099511628211; }
    }
}
