/*
 * Matches a keyframe's prepared base, described by a KeyframeIdentity read in from another run,
 * against this run's step-0 KeyframeBase, so KeyframeLoader can turn each prepared index into a
 * live object, leaf or static field. Build computes this run's identity and resolves the prepared
 * type and assembly names. It then fills parallel arrays indexed like the prepared base. A slot
 * left null stands for an object the loader makes fresh, or for a leaf it reports only if a file
 * refers to it. The counters only feed Summary and have no effect on loading.
 */
using System.Reflection;

namespace MphRecomp.Replay;

public sealed partial class SimSnapshot {

    // Lines up a keyframe prepared by another run with this run's step-0 objects, by the identity keys both walks compute.
    // Objects and leaves whose key is unique on both sides and whose type agrees are matched; resolvable objects are
    // matched by their path first. Unmatched objects are made fresh when a keyframe is loaded.
    public sealed class KeyframeMap {
        /// <summary>
        /// Indexed by prepared object or leaf number; a null entry means nothing here matched.
        /// ObjectTypes and ObjectLengths share the object index, so the loader can make an
        /// unmatched object with the prepared type and, for an array, the prepared lengths.
        /// </summary>
        internal object[] Objects = [], Leaves = [];
        internal System.Type[] ObjectTypes = [], LeafTypes = [];
        internal int[][] ObjectLengths = [];
        /// <summary>
        /// Statics holds this build's field for each prepared static, in the file's order.
        /// SetStatic says whether the loader may assign that field.
        /// </summary>
        internal FieldInfo[] Statics = [];
        internal bool[] SetStatic = [];

        public int PreparedObjects => Objects.Length;
        public int PreparedLeaves => Leaves.Length;
        public int Matched { get; private set; }
        public int Made { get; private set; }
        public int ViewerOnly { get; private set; }
        public int MissingLeaves { get; private set; }
        public int PreparedOnlyStatics { get; private set; }
        public int ViewerOnlyStatics { get; private set; }

        public string Summary =>
            $"objects {Matched} matched, {Made} made fresh, {ViewerOnly} only here; leaves {PreparedLeaves - MissingLeaves}/{PreparedLeaves} found; statics {PreparedOnlyStatics} only prepared, {ViewerOnlyStatics} only here";

        /// <summary>
        /// Returns the map, or null with a reason when a prepared type, assembly or static field
        /// can't be found in this build. Unmatched objects and leaves are counted, not treated as
        /// failures.
        /// </summary>
        public static (KeyframeMap? Map, string? Problem) Build(KeyframeIdentity prepared, KeyframeBase mine) {
            KeyframeIdentity theirs = KeyframeIdentity.Of(mine);
            KeyframeMap map = new();

            Type[] assets = new Type[prepared.TypeNames.Length];
            for (int i = 0; i < assets.Length; i++) {
                Type? type = Type.GetType(prepared.TypeNames[i], throwOnError: false);
                if (type == null) return (null, "unknown type " + prepared.TypeNames[i]);
                assets[i] = type;
            }

            Dictionary<ulong, int> theirsBits = Unique(theirs.ObjectKeys), bits = Unique(prepared.ObjectKeys);
            int n = prepared.ObjectCount;
            map.Objects = new object[n]; map.ObjectTypes = new Type[n]; map.ObjectLengths = prepared.ObjectLengths;
            HashSet<object> used = new(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < n; i++) {
                Type t = assets[prepared.ObjectTypes[i]];
                map.ObjectTypes[i] = t;
                object? o = null;
                // by its path when it still resolves here to the same type
                if (prepared.ObjectResolved[i] is string path && KeyframeResolvers.TryGetValue(t, out (Func<object, string?> _, Func<string, object> Resolve) r)) {
                    o = r.Resolve(path);
                    // A path that resolves to an object of another type counts as no match, which
                    // leaves the key test below to try.
                    if (o is not null && o.GetType() != t) o = null;
                }
                // Key matching needs the prepared key to name only index i (bits[key] == i, and a
                // duplicate gives -1 and fails) and this run's key to name one object (ti >= 0),
                // and the types must agree. Example: prepared keys [5, 7, 5] give {5: -1, 7: 1},
                // so only index 1 can match by key.
                if (o is null && bits[prepared.ObjectKeys[i]] == i && theirsBits.TryGetValue(prepared.ObjectKeys[i], out int ti) && ti >= 0
                    && mine.Obj(ti).GetType() == t)
                    o = mine.Obj(ti);
                // one of this run's objects stands in for one prepared object at most
                if (o is not null && !used.Add(o)) o = null;
                // A null here is kept: KeyframeLoader.Obj makes the object the first time a record
                // or reference asks for this id.
                map.Objects[i] = o!;
                if (o is not null) map.Matched++;
                else map.Made++;
            }
            // Counts this run's step-0 objects that no prepared object took; for example, 100
            // objects here with 90 used gives 10.
            map.ViewerOnly = mine.ObjectCount - mine.Snap._objects.Count(used.Contains);

            Dictionary<ulong, int> theirLeafBits = Unique(theirs.LeafKeys), leafBits = Unique(prepared.LeafKeys);
            map.Leaves = new object[prepared.LeafCount]; map.LeafTypes = new Type[prepared.LeafCount];
            for (int i = 0; i < prepared.LeafCount; i++) {
                Type t = assets[prepared.LeafTypes[i]];
                map.LeafTypes[i] = t;
                // Leaves have no resolver path, so they match by unique key and type alone. An
                // unmatched leaf stays null, and the loader throws only if a file actually refers
                // to it.
                if (leafBits[prepared.LeafKeys[i]] == i && theirLeafBits.TryGetValue(prepared.LeafKeys[i], out int at) && at >= 0
                    && mine.Leaves[at].GetType() == t) map.Leaves[i] = mine.Leaves[at];
                else map.MissingLeaves++;
            }

            System.Reflection.Module[] m = new System.Reflection.Module[prepared.AssemblyNames.Length];
            for (int i = 0; i < m.Length; i++) {
                // Assemblies are looked up by simple name among the game assemblies given to
                // SetUp; metadata tokens are resolved against the manifest module.
                m[i] = SimSnapshot._gameAssemblies.FirstOrDefault(x => x.GetName().Name == prepared.AssemblyNames[i])?.ManifestModule!;
                if (m[i] is null) return (null, "unknown assembly " + prepared.AssemblyNames[i]);
            }
            HashSet<FieldInfo> have = new(SimSnapshot._staticFields);
            map.Statics = new FieldInfo[prepared.Statics.Length]; map.SetStatic = new bool[prepared.Statics.Length];
            int matched = 0;
            for (int i = 0; i < prepared.Statics.Length; i++) {
                (int a, int token) = prepared.Statics[i];
                FieldInfo? f;
                // ResolveField throws ArgumentException for a token that isn't a field of the
                // module, and that case takes the same failure path as a missing field.
                try { f = m[a].ResolveField(token); }
                catch (ArgumentException) { f = null; }
                if (f is null || !f.IsStatic) return (null, $"a static field this build doesn't have ({prepared.AssemblyNames[a]} {token:X8})");
                map.Statics[i] = f;
                map.SetStatic[i] = have.Contains(f) && !f.IsInitOnly;  // readonly ones are never assigned
                // A static that this run has but the prepared run didn't list shows up in
                // ViewerOnlyStatics, which is this run's static count minus the matched count.
                if (have.Contains(f)) matched++; else map.PreparedOnlyStatics++;
            }
            map.ViewerOnlyStatics = SimSnapshot._staticFields.Count - matched;
            return (map, null);

            // Builds a key-to-index table for one side. A key seen a second time is set to -1, so
            // it can never match.
            Dictionary<ulong, int> Unique(ulong[] keys) {
                Dictionary<ulong, int> d = new(keys.Length);
                for (int i = 0; i < keys.Length; i++) if (!d.TryAdd(keys[i], i)) d[keys[i]] = -1;
                return d;
            }
        }
    }
}
