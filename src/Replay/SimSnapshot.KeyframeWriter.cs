/*
 * Computes identity keys for a KeyframeBase's objects and leaves, and writes and reads them, so
 * that KeyframeMap.Build can map a keyframe prepared against one run's base onto another run's
 * base. Of walks the same static values, object fields and array elements as the base does. Each
 * object or leaf gets the key of the first reference path that reaches it, combined with a hash of
 * its type name. Objects no path reaches are numbered per type, and leaves are placed by their
 * pool slot or, failing that, their number. Write and Read serialise the keys together with type
 * names, array lengths, resolver paths and static field tokens, in one fixed order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MphRecomp.Replay;

public sealed partial class SimSnapshot {

    // A base's objects and leaves keyed by how they're reached rather than by index, so a keyframe prepared in one run can
    // be matched up with another run's base. Objects are keyed by the first reference path to them from the statics, or
    // failing that by their type and how many of that type came before; leaves by their path or their number.
    public sealed class KeyframeIdentity {
        public int ObjectCount => ObjectKeys.Length;
        public int LeafCount => LeafKeys.Length;

        internal const uint Magic = 0x3149464B;  // "KFI1"
        /// <summary>
        /// Indexed like the base's objects and leaves; the same key in two runs means the same
        /// place in the state.
        /// </summary>
        internal ulong[] ObjectKeys = [], LeafKeys = [];

        // object and leaf types as indices into TypeNames, array lengths, resolver paths, statics by assembly and token
        internal int[] ObjectTypes = [];
        internal int[][] ObjectLengths = [];
        internal string?[] ObjectResolved = [];
        internal int[] LeafTypes = [];
        /// <summary>
        /// Each static of the base, in the base's order, as an index into AssemblyNames plus its
        /// metadata token.
        /// </summary>
        internal (int Assembly, int Token)[] Statics = [];
        internal string[] TypeNames = [], AssemblyNames = [];

        public static KeyframeIdentity Of(KeyframeBase b) {
            SimSnapshot s = b.Snap;
            int n = s._objects.Length;
            List<string> types = [];
            Dictionary<Type, int> typeIndex = [];
            Dictionary<Type, ulong> typeHash = [];
            // has and path hold the first path key found for each base object; leafHas and
            // leafPath do the same for leaves.
            bool[] has = new bool[n]; ulong[] path = new ulong[n];
            bool[] leafHas = new bool[b.Leaves.Count]; ulong[] leafPath = new ulong[b.Leaves.Count];

            KeyframeIdentity k = new();
            List<Assembly> assemblies = [];

            k.Statics = new (int, int)[s._statics.Length];
            for (int j = 0; j < s._statics.Length; j++) {
                (FieldInfo f, object? v) = s._statics[j];
                // Assemblies are numbered in the order they are first used.
                int ai = assemblies.IndexOf(f.Module.Assembly);
                if (ai < 0) { ai = assemblies.Count; assemblies.Add(f.Module.Assembly); }
                k.Statics[j] = (ai, f.MetadataToken);
                // A static's children start from a key made of its declaring type's and field's
                // names, with slot 0 and an index counting the references inside the value, of
                // which a struct can hold several.
                ulong sk = Mix(Str(f.DeclaringType?.FullName ?? "?"), Str(f.Name));
                int kk = 0;
                ForEachRef(f.FieldType, v, c => Child(sk, 0, kk++, c));
            }
            k.AssemblyNames = [.. assemblies.Select(a => a.GetName().Name ?? "")];

            Dictionary<Type, int> page = [];
            k.ObjectKeys = new ulong[n]; k.ObjectTypes = new int[n]; k.ObjectLengths = new int[n][]; k.ObjectResolved = new string?[n];
            for (int i = 0; i < n; i++) {
                object o = s._objects[i]; Type t = o.GetType();
                // An object that no path reached is keyed by its type and a per-type count in
                // index order: the first such object of a type gets 1, the second gets 2.
                if (!has[i]) { page.TryGetValue(t, out int p); page[t] = p + 1; path[i] = Mix(Mix(0x526F6F74UL, TypeHash(t)), (ulong)p + 1); }
                // The key mixes the path with the type-name hash; for an array, each dimension's
                // length plus one is mixed in as well.
                ulong h = Mix(path[i], TypeHash(t));
                k.ObjectTypes[i] = TypeIndex(t);
                if (KeyframeResolvers.TryGetValue(t, out (Func<object, string?> Path, Func<string, object> Resolve) r))
                    k.ObjectResolved[i] = r.Path(o);
                TypeInfo info = Info(t);
                if (s._arrays[i] is Array arr) {
                    int[] lens = new int[arr.Rank];
                    for (int j = 0; j < arr.Rank; j++) { lens[j] = arr.GetLength(j); h = Mix(h, (ulong)lens[j] + 1); }
                    k.ObjectLengths[i] = lens; k.ObjectKeys[i] = h;
                    // Arrays of plain elements hold no references. Only other arrays give their
                    // elements paths, with the element index as the slot.
                    if (info.ElementSize <= 0) {
                        Type et = t.GetElementType()!; int slot = 0;
                        foreach (object? c in arr) {
                            int kk = 0;
                            ForEachRef(et, c, x => Child(path[i], slot, kk++, x));
                            slot++;
                        }
                    }
                    continue;
                }
                k.ObjectKeys[i] = h;
                object?[] vals = s._fields[i];
                for (int j = 0; j < vals.Length; j++) {
                    if (!info.RefField[j]) continue;
                    int kk = 0;
                    // Children of an object take its path key, the field index as the slot, and a
                    // running count of references within the field as the index, so a struct field
                    // holding two references gives them indices 0 and 1.
                    ForEachRef(info.Fields[j].FieldType, vals[j], x => Child(path[i], j, kk++, x));
                }
            }

            // Leaves the walk didn't give a path get one from their place in the leaf pools.
            int poolNumber = 0;
            foreach (Func<IEnumerable<object>> pool in KeyframeLeafPools) {
                int slot = 0;
                foreach (object o in pool()) {
                    if (b.LeafIndex.TryGetValue(o, out int leaf) && !leafHas[leaf]) {
                        // A leaf named through a pool is keyed by its pool number and slot, each
                        // mixed in plus one. A leaf that a walked path already named keeps that
                        // path.
                        leafPath[leaf] = Mix(Mix(0x506F6F6CUL, (ulong)poolNumber + 1), (ulong)slot + 1);
                        leafHas[leaf] = true;
                    }
                    slot++;
                }
                poolNumber++;
            }
            k.LeafKeys = new ulong[b.Leaves.Count]; k.LeafTypes = new int[b.Leaves.Count];
            for (int i = 0; i < b.Leaves.Count; i++) {
                Type t = b.Leaves[i].GetType();
                // A leaf reached neither by a path nor through a pool falls back to its leaf
                // number, which only matches if both runs found their leaves in the same order.
                k.LeafKeys[i] = Mix(leafHas[i] ? leafPath[i] : Mix(0x4C656166UL, (ulong)i + 1), TypeHash(t));
                k.LeafTypes[i] = TypeIndex(t);
            }
            k.TypeNames = [.. types];
            return k;

            // Numbers types into TypeNames in first-use order. The names are assembly-qualified so
            // that Type.GetType can find them in another run.
            int TypeIndex(Type t) {
                if (!typeIndex.TryGetValue(t, out int x)) {
                    typeIndex[t] = x = types.Count;
                    types.Add(t.AssemblyQualifiedName ?? t.FullName ?? t.Name);
                }
                return x;
            }

            // Hashes only the full type name, so keys don't depend on the assembly name.
            ulong TypeHash(Type t) {
                if (!typeHash.TryGetValue(t, out ulong x)) typeHash[t] = x = Str(t.FullName ?? t.Name);
                return x;
            }

            // The first path to reach an object or leaf names it.
            void Child(ulong parent, int slot, int index, object c) {
                // The parent key, the slot and the index are each mixed in plus one.
                ulong ch = Mix(Mix(parent, (ulong)slot + 1), (ulong)index + 1);
                if (b.Index.TryGetValue(c, out int oi)) { if (!has[oi]) { path[oi] = ch; has[oi] = true; } }
                else if (b.LeafIndex.TryGetValue(c, out int leaf) && !leafHas[leaf]) { leafPath[leaf] = ch; leafHas[leaf] = true; }
            }
        }

        /// <summary>
        /// Hashes a string by xor then multiply for each character, with no terminator.
        /// </summary>
        private static ulong Str(string s) {
            ulong h = 14695981039346656037;
            foreach (char c in s) { h ^= c; h *= 1099511628211; }
            return h;
        }

        /// <summary>
        /// Folds v into h using shifts and an added constant, multiplies, then xors the high bits
        /// down.
        /// </summary>
        private static ulong Mix(ulong h, ulong v) {
            h ^= v + 0x9E3779B97F4A7C15 + (h << 6) + (h >> 2);
            h *= 1099511628211;
            return h ^ h >> 31;
        }

        public KeyframeIdentity() { }

        /// <summary>
        /// Layout: magic, assembly names, type names; then for each object its key, type index,
        /// rank and lengths (0 for a non-array), and a flag followed by the resolver path; then
        /// each leaf's key and type index; then each static's assembly index and token. Read
        /// follows the same order.
        /// </summary>
        public void Write(BinaryWriter w) {
            w.Write(Magic);
            w.Write7BitEncodedInt(AssemblyNames.Length); foreach (string a in AssemblyNames) w.Write(a);
            w.Write7BitEncodedInt(TypeNames.Length); foreach (string t in TypeNames) w.Write(t);
            w.Write7BitEncodedInt(ObjectKeys.Length);
            for (int i = 0; i < ObjectKeys.Length; i++) { w.Write(ObjectKeys[i]); w.Write7BitEncodedInt(ObjectTypes[i]);
                int[]? l = ObjectLengths[i]; w.Write7BitEncodedInt(l is null ? 0 : l.Length); if (l is not null) foreach (int x in l) w.Write7BitEncodedInt(x);
                w.Write(ObjectResolved[i] is not null); if (ObjectResolved[i] is not null) w.Write(ObjectResolved[i]!);
            }
            w.Write7BitEncodedInt(LeafKeys.Length);
            for (int i = 0; i < LeafKeys.Length; i++) { w.Write(LeafKeys[i]); w.Write7BitEncodedInt(LeafTypes[i]); }
            w.Write7BitEncodedInt(Statics.Length);
            foreach ((int a, int t) in Statics) { w.Write7BitEncodedInt(a); w.Write(t); }
        }

        public static KeyframeIdentity Read(BinaryReader r) {
            // A stream that doesn't start with Magic throws. A rank of 0 leaves ObjectLengths
            // null, as Of does for non-arrays.
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("no keyframe identity");
            KeyframeIdentity k = new();
            k.AssemblyNames = new string[r.Read7BitEncodedInt()];
            for (int i = 0; i < k.AssemblyNames.Length; i++) k.AssemblyNames[i] = r.ReadString();
            k.TypeNames = new string[r.Read7BitEncodedInt()];
            for (int i = 0; i < k.TypeNames.Length; i++) k.TypeNames[i] = r.ReadString();
            int n = r.Read7BitEncodedInt();
            k.ObjectKeys = new ulong[n]; k.ObjectTypes = new int[n]; k.ObjectLengths = new int[n][]; k.ObjectResolved = new string?[n];
            for (int i = 0; i < n; i++) { k.ObjectKeys[i] = r.ReadUInt64(); k.ObjectTypes[i] = r.Read7BitEncodedInt();
                int len = r.Read7BitEncodedInt(); if (len > 0) { int[] l = new int[len]; for (int j = 0; j < len; j++) l[j] = r.Read7BitEncodedInt(); k.ObjectLengths[i] = l; }
                if (r.ReadBoolean()) k.ObjectResolved[i] = r.ReadString();
            }
            int m = r.Read7BitEncodedInt();
            k.LeafKeys = new ulong[m]; k.LeafTypes = new int[m];
            for (int i = 0; i < m; i++) { k.LeafKeys[i] = r.ReadUInt64(); k.LeafTypes[i] = r.Read7BitEncodedInt(); }
            k.Statics = new (int, int)[r.Read7BitEncodedInt()];
            for (int i = 0; i < k.Statics.Length; i++) k.Statics[i] = (r.Read7BitEncodedInt(), r.ReadInt32());
            return k;
        }
    }
}
