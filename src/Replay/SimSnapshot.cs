/*
 * Copies and restores the simulation's managed state by reflection. SetUp picks the game's static
 * fields. Take walks depth-first from those fields and the roots, recording each walked object
 * with either a copy of its field values or a clone of its array, and it reuses the previous
 * snapshot's copy when nothing changed. Restore writes the copies back into the same live objects.
 * Info caches each type's fields, reference flags and sizes, using IL-emitted accessors where it
 * can, while KeyframeWriter turns a snapshot into a file relative to a step-0 KeyframeBase.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MphRecomp.Replay;

// A copy of the simulation's managed state: the game's static fields and every object reachable from them and from the
// given roots.
//
// A copy is m=Take(step, roots); ... m.Restore(). A snapshot taken with a previous one shares the field and array copies of
// objects that didn't change since, SharedCount says how many. Bytes is roughly what a copy holds onto.

public sealed partial class SimSnapshot {

    /// <summary>
    /// Every keyframe file starts with this magic and version, and KeyframeLoader rejects a file
    /// whose magic or version doesn't match.
    /// </summary>
    private const uint KeyframeMagic = 0x4B48504D;  // "MPHK"
    private const int KeyframeVersion = 1;
    private const DynamicallyAccessedMemberTypes FreshMembers = DynamicallyAccessedMemberTypes.PublicConstructors
        | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties;

    /// <summary>
    /// _objects, _fields and _arrays are parallel. For index i, when _objects[i] is an array,
    /// _arrays[i] holds its clone and _fields[i] is null; otherwise _fields[i] holds its field
    /// values in Info order and _arrays[i] is null.
    /// </summary>
    private readonly object[] _objects;
    private readonly object[][] _fields;
    private readonly Array[] _arrays;
    /// <summary>
    /// Each static field paired with the value it held when taken. Restore writes these back,
    /// except for readonly fields.
    /// </summary>
    private readonly (FieldInfo Field, object? Value)[] _statics;
    /// <summary>
    /// Set by SetUp; Take refuses to run until it is true.
    /// </summary>
    private static bool _setUp;
    /// <summary>
    /// Filled only when TrackOwners was on during Take. It maps each object to the field that first
    /// reached it, for Census.
    /// </summary>
    private Dictionary<object, string>? _owners;

    // Fields whose arrays keyframes write without their contents.
    public static readonly HashSet<FieldInfo> KeyframeSkipsContents = [];
    // Types whose objects a keyframe names by a path: Path gives an object's path (null when it has none), Resolve finds the
    // object by it in another run.
    public static readonly Dictionary<Type, (Func<object, string?> Path, Func<string, object> Resolve)> KeyframeResolvers = [];
    // More sources of leaves for a keyframe base, enumerated in a stable order.
    public static readonly List<Func<IEnumerable<object>>> KeyframeLeafPools = [];
    /// <summary>
    /// A sentinel compared by reference. The loader's readers return it for tag 7, meaning keep the
    /// live value.
    /// </summary>
    private static readonly object Keep = new();

    // Per-type caches: a value type's size, whether it holds no references, and which fields' arrays keyframes skip.
    private readonly static Dictionary<Type, int> _sizes = [];
    private readonly static Dictionary<Type, bool> _plain = [];
    private readonly static Dictionary<Type, int[]> _skipFields = [];
    /// <summary>
    /// The collection kinds MakeFresh replaces; any other kind is left alone.
    /// </summary>
    private readonly static Type[] _freshKinds = [typeof(Dictionary<,>), typeof(HashSet<>), typeof(Queue<>), typeof(Stack<>)];
    private static readonly HashSet<Assembly> _gameAssemblies = [];
    /// <summary>
    /// The static fields in the order SetUp found them. Without a map, a keyframe's statics line up
    /// with this order.
    /// </summary>
    private static readonly List<FieldInfo> _staticFields = [];
    private static readonly HashSet<string> _excludedNamespaces = new(StringComparer.Ordinal);
    private static readonly HashSet<Type> _excludedTypes = [];
    private static readonly HashSet<FieldInfo> _excludedFields = [];
    /// <summary>
    /// Per-type Info cache. SetUp clears it because the exclusions change what it holds.
    /// </summary>
    private static readonly Dictionary<Type, TypeInfo> _types = [];

    /// <summary>
    /// When off, Info builds no IL accessors for types it caches afterwards, and TypeInfo falls
    /// back to FieldInfo.GetValue and SetValue.
    /// </summary>
    public static bool UseEmit { get; set; } = true;
    /// <summary>
    /// Read at the start of Take. When on, the snapshot records owners for Census, at the cost of
    /// building a string for each field visited.
    /// </summary>
    public static bool TrackOwners { get; set; }

    private static int Size(Type t) =>
        _sizes.TryGetValue(t, out int s) ? s : _sizes[t] = SizeOfType(t);
    /// <summary>
    /// True for a value type with no references anywhere inside, such as int or a struct of floats;
    /// such values are compared, copied and written as raw bytes. The check calls
    /// RuntimeHelpers.IsReferenceOrContainsReferences&lt;T&gt; through reflection because t is only
    /// known at run time.
    /// </summary>
    private static bool Plain(Type t) =>
        _plain.TryGetValue(t, out bool p) ? p : _plain[t] =
            t.IsValueType && !(bool)typeof(RuntimeHelpers).GetMethod("IsReferenceOrContainsReferences")!
                .MakeGenericMethod(t).Invoke(null, null)!;
    /// <summary>
    /// Unsafe.As treats a box as a RawBox, whose only field starts where a boxed value's data
    /// starts, so the span covers the value's bytes.
    /// </summary>
    private static ReadOnlySpan<byte> BoxBytes(object box, int size) =>
        MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<RawBox>(box).Data, size);
    private static Span<byte> BoxSpan(object box, int size) =>
        MemoryMarshal.CreateSpan(ref Unsafe.As<RawBox>(box).Data, size);
    /// <summary>
    /// Views an array's whole data as bytes, Length times the element size, counting every element
    /// of a multi-dimensional array; for example, a float[10] gives 40 bytes.
    /// </summary>
    private static Span<byte> ArraySpan(Array a, int elementSize) =>
        MemoryMarshal.CreateSpan(ref MemoryMarshal.GetArrayDataReference(a), a.Length * elementSize);
    private static ReadOnlySpan<byte> RawBytes(Array a, int elementSize) =>
        MemoryMarshal.CreateReadOnlySpan(ref MemoryMarshal.GetArrayDataReference(a), a.Length * elementSize);

    // The references inside a value: the value itself for a reference, its fields' references for a struct.
    private static void ForEachRef(Type declared, object? v, Action<object> f) {
        // f is called for each reference found directly in v or nested inside its struct fields,
        // and never for null. A boxed value passed with a reference declared type, such as object,
        // is handed to f unchanged.
        if (v is null) return;
        if (declared.IsValueType) {
            Type? u = Nullable.GetUnderlyingType(declared);
            // A nullable arrives boxed as its underlying value; a null one was already handled
            // above.
            if (u is not null) { ForEachRef(u, v, f); return; }
            TypeInfo info = Info(declared);
            if (!info.HoldsRefs) return;
            object[] vals = new object[info.Fields.Length];
            info.Get(v, vals);
            for (int i = 0; i < vals.Length; i++) {
                if (info.RefField[i]) ForEachRef(info.Fields[i].FieldType, vals[i], f);
            }
        } else f(v);
    }

    /// <summary>
    /// Returns the indices in Info(t).Fields of the fields listed in KeyframeSkipsContents, cached
    /// per type, so an entry added to KeyframeSkipsContents after t is cached isn't seen for t.
    /// </summary>
    private static int[] SkipFields(Type t) {
        if (_skipFields.TryGetValue(t, out int[]? s)) return s;
        TypeInfo info = Info(t);
        s = Enumerable.Range(0, info.Fields.Length)
            .Where(i => KeyframeSkipsContents.Contains(info.Fields[i])).ToArray();
        _skipFields[t] = s;
        return s;
    }

    // Arena asset dictionaries only grow as assets load. Rebuilding each one with primitive or string keys in ascending key
    // order gives the same entry order every run.
    [DynamicDependency("TrimExcess", typeof(Dictionary<,>))]
    public static void SortArenaTables() {
        // Only Dictionary<,> statics declared in the MphRecomp.Arenas namespace with a primitive
        // or string key are rebuilt; all other statics are skipped.
        foreach (FieldInfo f in _staticFields) {
            if (f.DeclaringType?.Namespace != "MphRecomp.Arenas") continue;
            if (f.GetValue(null) is not System.Collections.IDictionary d) continue;
            Type t = d.GetType();
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(Dictionary<,>)) continue;
            Type key = t.GetGenericArguments()[0];
            if (!key.IsPrimitive && key != typeof(string)) continue;
            lock (d) {
                List<System.Collections.DictionaryEntry> entries = new(d.Count);
                foreach (System.Collections.DictionaryEntry e in d) entries.Add(e);
                // Strings compare ordinally, so the order doesn't depend on culture. Primitive
                // keys use their own CompareTo, so int keys 3, 1, 2 are re-added as 1, 2, 3.
                entries.Sort((a, b) => key == typeof(string)
                    ? string.CompareOrdinal((string)a.Key, (string)b.Key)
                    : ((IComparable)a.Key).CompareTo(b.Key));
                // Clearing and re-adding refills the entries from the start in sorted order.
                // TrimExcess, found by reflection, then shrinks the storage to the count.
                d.Clear();
                foreach (System.Collections.DictionaryEntry e in entries) d.Add(e.Key, e.Value);
                MethodInfo? trim = t.GetMethod("TrimExcess", Type.EmptyTypes);
                trim?.Invoke(d, null);
            }
        }
    }

    // Shrinks static lists to their count and swaps empty collections for fresh ones, so a snapshot doesn't hold on to
    // their largest storage.
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties
        | DynamicallyAccessedMemberTypes.PublicConstructors, typeof(Dictionary<,>))]
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties
        | DynamicallyAccessedMemberTypes.PublicConstructors, typeof(HashSet<>))]
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties
        | DynamicallyAccessedMemberTypes.PublicConstructors, typeof(Queue<>))]
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties
        | DynamicallyAccessedMemberTypes.PublicConstructors, typeof(Stack<>))]
    public static void TrimStaticLists() {
        // A List<T> static gets its Capacity set to its Count, so a list of 3 items with capacity
        // 16 drops to 3. Any other non-null static goes to MakeFresh, which only acts on empty
        // collections of the four kinds.
        foreach (FieldInfo f in _staticFields) {
            object? v = f.GetValue(null);
            if (v is System.Collections.IList l && l.GetType() is Type t
                && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                PropertyInfo cap = t.GetProperty("Capacity")!;
                if ((int)cap.GetValue(l)! != l.Count) cap.SetValue(l, l.Count);
                continue;
            }
            if (v is not null) MakeFresh(v);
        }
    }

    /// <summary>
    /// Only an empty Dictionary, HashSet, Queue or Stack is replaced. A non-empty one, or one whose
    /// Count isn't an int, is returned unchanged.
    /// </summary>
    private static void MakeFresh(object collection) {
        Type t = collection.GetType();
        if (!t.IsGenericType || Array.IndexOf(_freshKinds, t.GetGenericTypeDefinition()) < 0) return;
        if (t.GetProperty("Count")?.GetValue(collection) is not int n || n > 0) return;
        // A fresh one with the same comparer, its fields copied into the old one inside the collection's lock.
        PropertyInfo? j = t.GetProperty("Comparer");
        // When the type has a Comparer property, the fresh instance is built with the same
        // comparer through the constructor that takes it. If no such constructor exists, nothing
        // changes.
        object? fresh = j is null ? Activator.CreateInstance(t) : t.GetConstructor([j.PropertyType])?.Invoke([j.GetValue(collection)]);
        if (fresh is null) return;
        // Copying the fresh instance's fields into the old one keeps every reference to the old
        // object valid while dropping its larger storage.
        lock (collection) foreach (FieldInfo h in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
            h.SetValue(collection, h.GetValue(fresh));
        }
    }

    // Clears the static collections the filter picks.
    [DynamicDependency("Clear", typeof(List<>))]
    [DynamicDependency("Clear", typeof(Dictionary<,>))]
    [DynamicDependency("Clear", typeof(HashSet<>))]
    [DynamicDependency("Clear", typeof(Queue<>))]
    [DynamicDependency("Clear", typeof(Stack<>))]
    [DynamicDependency("Clear", typeof(ConcurrentQueue<>))]
    public static void ClearStaticCollections(Func<FieldInfo, bool> which) {
        // which is asked about every field in _staticFields. Only generic types from those two
        // framework namespaces that have a parameterless Clear are cleared; anything else is
        // passed over.
        foreach (FieldInfo f in _staticFields) {
            if (!which(f)) continue;
            object? v = f.GetValue(null);
            // Any generic collection of the framework, cleared under its lock.
            if (v is null || v.GetType() is not { IsGenericType: true,
                    Namespace: "System.Collections.Generic" or "System.Collections.Concurrent" } t) continue;
            MethodInfo? m = t.GetMethod("Clear", Type.EmptyTypes);
            if (m is null) continue;
            lock (v) m.Invoke(v, null);
        }
    }

    public int SharedCount { get; private set; }  // objects whose copy was shared with the previous snapshot
    public int Step { get; }
    public int ObjectCount => _objects.Length;
    public long Bytes { get; }  // field snapshots plus array copies; object headers are estimated
    public double TakeMs { get; }

    private SimSnapshot(int step, object[] objects, object[][] fields, Array[] arrays,
        (FieldInfo Field, object? Value)[] statics, long bytes, double ms) {
        _objects = objects;
        _fields = fields;
        _arrays = arrays;
        _statics = statics;
        Bytes = bytes;
        TakeMs = ms;
        Step = step;
    }

    /// <summary>
    /// Replaces all previous configuration, empties the Info cache, and gathers the static fields
    /// that Take copies. It must run before Take.
    /// </summary>
    public static void SetUp(IEnumerable<Assembly> gameAssemblies, IEnumerable<string> excludedNamespaces,
        IEnumerable<Type> excludedTypes, IEnumerable<FieldInfo>? excludedFields = null) {
        _gameAssemblies.Clear();
        _staticFields.Clear();
        _types.Clear();
        _excludedNamespaces.Clear();
        _excludedTypes.Clear();
        _excludedFields.Clear();
        foreach (FieldInfo f in excludedFields ?? []) _excludedFields.Add(f);
        foreach (string s in excludedNamespaces) _excludedNamespaces.Add(s);
        foreach (Type t in excludedTypes) _excludedTypes.Add(t);
        foreach (Assembly a in gameAssemblies) {
            _gameAssemblies.Add(a);
            Type[] types;
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t is not null).ToArray()!; }
            foreach (Type t in types) {
                // Open generic definitions are skipped, as are excluded types.
                if (t.ContainsGenericParameters || Excluded(t)) continue;
                // the compiler's lambda caches
                if (t.Name.StartsWith("<>", StringComparison.Ordinal) && t.IsDefined(typeof(CompilerGeneratedAttribute)))
                    continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Static)) {
                    // Constants have no storage and thread statics differ per thread, so both are
                    // left out, along with excluded fields.
                    if (f.IsLiteral || f.GetCustomAttribute<ThreadStaticAttribute>() is not null
                        || _excludedFields.Contains(f)) continue;
                    // readonly statics are kept only when the walk goes into what they hold or they hold a value
                    if (f.IsInitOnly && !Walked(f.FieldType) && !f.FieldType.IsValueType) continue;
                    _staticFields.Add(f);
                }
            }
        }
        _setUp = true;
    }
    /// <summary>
    /// An array is judged by its element type. A generic from outside the game assemblies, such as
    /// List&lt;T&gt; of an excluded type, is excluded through its arguments. A type is also
    /// excluded when it, or any type it is nested in, is listed.
    /// </summary>
    private static bool Excluded(Type t) {
        if (t.IsArray) return Excluded(t.GetElementType()!);
        // generic instances from outside the game assemblies are excluded when any of their arguments is
        if (t.IsGenericType && !_gameAssemblies.Contains(t.Assembly)
            && t.GetGenericArguments().Any(Excluded)) return true;
        for (Type? x = t; x is not null; x = x.DeclaringType)
            if (_excludedTypes.Contains(x)) return true;
        return t.Namespace is not null && _excludedNamespaces.Contains(t.Namespace);
    }
    /// <summary>
    /// Decides which reference types Take copies. Arrays, game types and System.Collections.Generic
    /// generics such as List&lt;T&gt; are walked unless excluded; strings, pointers and delegates
    /// never are. Other framework types, such as plain object or StringBuilder, are kept only as
    /// references.
    /// </summary>
    private static bool Walked(Type t) {
        if (t.IsArray) return !Excluded(t);
        if (t == typeof(string) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
        // Game code gets walked unless excluded.
        if (_gameAssemblies.Contains(t.Assembly)) return !Excluded(t);
        if (t.IsGenericType && t.Namespace == "System.Collections.Generic") return !Excluded(t);
        // Non-generic value types of that namespace count as walked too.
        return t.IsValueType && t.Namespace == "System.Collections.Generic";
    }

    /// <summary>
    /// Builds a DynamicMethod that moves every field between an object and an object[] in Info
    /// order, boxing value fields when getting and unboxing them when setting; skipVisibility lets
    /// it reach private fields. Returns null for types with no fields or with pointer,
    /// function-pointer or ref-struct fields, and whenever emitting fails.
    /// </summary>
    private static Action<object, object[]>? Emit(Type t, FieldInfo[] fields, bool set) {
        // no emitted accessors for types with pointer or ref-struct fields
        if (fields.Length == 0 || fields.Any(f => f.FieldType.IsPointer || f.FieldType.IsByRefLike
            || f.FieldType.IsFunctionPointer)) return null;
        try {
            DynamicMethod dm = new((set ? "SnapSet_" : "SnapGet_") + t.Name, null, [typeof(object), typeof(object[])],
                typeof(SimSnapshot).Module, skipVisibility: true);
            ILGenerator il = dm.GetILGenerator();
            for (int k = 0; k < fields.Length; k++) {
                FieldInfo f = fields[k];
                if (set) {
                    il.Emit(OpCodes.Ldarg_0);
                    // Castclass followed by stfld stores into the object itself. Unbox_Any casts
                    // the value for a reference field and unboxes it for a value field.
                    il.Emit(OpCodes.Castclass, t);
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Ldc_I4, k);
                    il.Emit(OpCodes.Ldelem_Ref);
                    il.Emit(OpCodes.Unbox_Any, f.FieldType);
                    il.Emit(OpCodes.Stfld, f);
                } else {
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Ldc_I4, k);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(t.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, t);  // address for unbox, value for unboxed object ref
                    il.Emit(OpCodes.Ldfld, f);
                    if (f.FieldType.IsValueType) il.Emit(OpCodes.Box, f.FieldType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
            }
            il.Emit(OpCodes.Ret);
            return (Action<object, object[]>)dm.CreateDelegate(typeof(Action<object, object[]>));
        } catch (Exception) { return null; }  // the reflection path handles what can't be emitted
    }

    /// <summary>
    /// Builds and caches a type's TypeInfo. The entry is stored before it is filled, so a call for
    /// the same type during the fill gets that same instance.
    /// </summary>
    private static TypeInfo Info(Type t) {
        if (_types.TryGetValue(t, out TypeInfo? info)) return info;
        info = new TypeInfo();
        _types[t] = info;
        if (t.IsArray) {
            Type et = t.GetElementType()!;
            info.Walk = Walked(t);
            // Elements hold references when they are of a reference type or a struct that holds
            // one.
            info.ElementRefs = !et.IsValueType || Info(et).HoldsRefs;
            if (t.GetArrayRank() == 1 && !et.IsPointer && !et.IsFunctionPointer) {
                // For a rank-1 array, RawElementSize is the element's size in memory, for example
                // 4 for int[] and the reference size for string[]. ElementSize copies it only when
                // the elements hold no references, which marks the array as raw bytes whose
                // elements needn't be visited. Multi-dimensional arrays keep both at 0.
                info.RawElementSize = SizeOfType(et);
                if (!info.ElementRefs) info.ElementSize = info.RawElementSize;
            }
            return info;
        }
        // Primitives, enums and pointers keep an empty TypeInfo: no fields, and not walked.
        if (t.IsPrimitive || t.IsEnum || t.IsPointer) return info;
        // Structs are always walked through their fields, so references inside them are found.
        info.Walk = Walked(t) || t.IsValueType;
        List<FieldInfo> fields = [];
        // Fields come from the type and each base type up to object or ValueType, most derived
        // first, private ones included and excluded fields removed. This order defines the slots
        // used in _fields, in keyframe records and in kind 2 declarations.
        for (Type? b = t; b is not null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
            fields.AddRange(b.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !_excludedFields.Contains(f)));
        info.Fields = fields.ToArray();
        info.RefField = new bool[info.Fields.Length];
        info.BoxSize = new int[info.Fields.Length];
        for (int i = 0; i < info.Fields.Length; i++) {
            Type ft = info.Fields[i].FieldType;
            // A reference field counts unless it is a string, since strings are never walked. A
            // value field counts when its struct holds references.
            info.RefField[i] = ft.IsValueType ? Info(ft).HoldsRefs : ft != typeof(string);
            // BoxSize drives SameValues: 0 for references; -1 for pointers, ref structs and
            // nullables, which are never compared bitwise; otherwise the value's size, for example
            // 8 for a double.
            info.BoxSize[i] = !ft.IsValueType ? 0
                : ft.IsPointer || ft.IsByRefLike || Nullable.GetUnderlyingType(ft) is not null ? -1 : SizeOfType(ft);
        }
        if (t.IsValueType) info.HoldsRefs = info.RefField.Any(r => r);
        // Accessors are emitted only for types that are walked or hold references. Value types get
        // only the getter, and everything else uses reflection.
        if (UseEmit && (info.Walk || info.HoldsRefs)) {
            info.GetAll = Emit(t, info.Fields, false);
            if (!t.IsValueType) info.SetAll = Emit(t, info.Fields, true);
        }
        return info;
    }

    private sealed class TypeInfo {
        public FieldInfo[] Fields = [];
        public bool HoldsRefs;
        public bool Walk;
        public bool[] RefField = [];
        public int[] BoxSize = [];  // size of a boxed value field for comparing bits, 0 for reference fields, -1 when not comparable
        public int ElementSize;  // array of a plain type, compared and skipped as raw bytes, everything else elementwise
        public bool ElementRefs;
        public int RawElementSize;  // element size of a rank-1 array, for comparing its raw bytes even when elements are references
        public Action<object, object[]>? GetAll;
        public Action<object, object[]>? SetAll;
        /// <summary>
        /// Fills values in Fields order, through the emitted getter when there is one.
        /// </summary>
        public void Get(object o, object[] values) {
            if (GetAll is not null) GetAll(o, values);
            else for (int i = 0; i < Fields.Length; i++) values[i] = Fields[i].GetValue(o);
        }
        public void Set(object o, object[] values) {
            if (SetAll is not null) SetAll(o, values);
            else for (int i = 0; i < Fields.Length; i++) Fields[i].SetValue(o, values[i]);
        }
    }

    // A box's layout: a boxed value's data starts where this class's first field is.
    private sealed class RawBox { public byte Data; }
    /// <summary>
    /// The size of T as laid out in memory. SizeOfType calls this through reflection for a Type
    /// known only at run time.
    /// </summary>
    private static int SizeOf<T>() => Unsafe.SizeOf<T>();
    private static int SizeOfType(Type t) =>
        (int)typeof(SimSnapshot).GetMethod("SizeOf", BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(t).Invoke(null, null)!;
    /// <summary>
    /// Compares the first size bytes of the data in two boxes.
    /// </summary>
    private static bool SameBits(object x, object y, int size) =>
        MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<RawBox>(x).Data, size).SequenceEqual(
            MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<RawBox>(y).Data, size));
    // Equal when every field holds the same reference or a boxed value with the same bits.
    private static bool SameValues(object?[] now, object?[] old, TypeInfo info) {
        // Two separately boxed ints holding 5 compare equal by their bits. Two equal strings that
        // are different objects don't, because BoxSize 0 means reference equality only. Nullable
        // fields compare equal only when both are null.
        for (int i = 0; i < now.Length; i++) {
            object? a = now[i], b = old[i];
            if (ReferenceEquals(a, b)) continue;
            int size = info.BoxSize[i];
            if (a is null || b is null || size <= 0 || a.GetType() != b.GetType() || !SameBits(a, b, size)) return false;
        }
        return true;
    }

    /// <summary>
    /// Passed by ref, so the Owner set for one field is what Visit records for the objects that
    /// field reaches. Seen keeps an object from being pushed twice.
    /// </summary>
    private struct WalkState {
        public HashSet<object> Seen;
        public Dictionary<object, string>? Owners;
        public string Owner;
        public Stack<object> Pending;
    }

    /// <summary>
    /// Throws unless SetUp has run. Statics are visited first, then the roots, then pending objects
    /// are popped one at a time, so the snapshot order is a depth-first order driven by the stack.
    /// With previous, unchanged copies are shared: an array's clone when the length and raw bytes
    /// are the same, and an object's field copy when SameValues holds.
    /// </summary>
    public static SimSnapshot Take(int step, IEnumerable<object> roots, SimSnapshot? previous = null) {
        if (!_setUp) throw new InvalidOperationException("SimSnapshot.SetUp first");
        Stopwatch sw = Stopwatch.StartNew();
        WalkState walk = new() {
            Seen = new(ReferenceEqualityComparer.Instance),
            Pending = new(),
            Owner = "(static)",
            Owners = TrackOwners ? new(ReferenceEqualityComparer.Instance) : null,
        };
        List<object> objects = new(65536);
        (FieldInfo Field, object? Value)[] statics = new (FieldInfo, object?)[_staticFields.Count];
        for (int i = 0; i < statics.Length; i++) {
            object? v = _staticFields[i].GetValue(null);
            statics[i] = (_staticFields[i], v);
            Visit(v, ref walk);
        }
        foreach (object r in roots) Visit(r, ref walk);

        Dictionary<object, int>? prevIndex = null;
        if (previous is not null) {
            prevIndex = new(previous._objects.Length, ReferenceEqualityComparer.Instance);
            for (int i = 0; i < previous._objects.Length; i++) prevIndex[previous._objects[i]] = i;
        }
        int shared = 0;
        List<object[]> fields = new(65536);
        List<Array> arrays = new(65536);
        long bytes = 0;
        while (walk.Pending.Count > 0) {
            object o = walk.Pending.Pop();
            objects.Add(o);
            TypeInfo info = Info(o.GetType());
            // p is the object's index in previous, or -1 when the object is new since then or
            // there is no previous snapshot.
            int p = prevIndex is not null && prevIndex.TryGetValue(o, out int pi) ? pi : -1;
            if (o is Array a) {
                fields.Add(null!);
                Array? old = p >= 0 ? previous!._arrays[p] : null;
                // Only rank-1 arrays have a RawElementSize, so multi-dimensional arrays are always
                // cloned. For reference elements the compared bytes are the references themselves,
                // so a match means the same elements.
                if (old is not null && old.Length == a.Length && info.RawElementSize > 0
                    && RawBytes(a, info.RawElementSize).SequenceEqual(RawBytes(old, info.RawElementSize))) {
                    arrays.Add(old);
                    shared++;
                } else {
                    arrays.Add((Array)a.Clone());
                    // Bytes adds the element size per element, or 8 for references and for structs
                    // that hold them; for example, an int[1000] adds 4000 and an object[1000] adds
                    // 8000.
                    bytes += (long)a.Length * (info.ElementSize > 0 ? info.ElementSize : 8);
                }
                // Elements are visited only when they may hold references.
                if (info.ElementSize <= 0) {
                    if (walk.Owners is not null) walk.Owner = ElementName(o) + "[]";
                    foreach (object? e in a) Visit(e, ref walk);
                }
            } else {
                object[] vals = new object[info.Fields.Length];
                info.Get(o, vals);
                for (int k = 0; k < vals.Length; k++) {
                    if (!info.RefField[k]) continue;
                    if (walk.Owners is not null) walk.Owner = info.Fields[k].DeclaringType!.Name + "." + info.Fields[k].Name;
                    Visit(vals[k], ref walk);
                }
                object[]? oldVals = p >= 0 ? previous!._fields[p] : null;
                // A shared copy is the very same object[] as the previous snapshot's, and
                // KeyframeWriter relies on that reference equality to leave unchanged objects out
                // of a delta.
                if (oldVals is not null && oldVals.Length == vals.Length && SameValues(vals, oldVals, info)) {
                    fields.Add(oldVals);
                    shared++;
                } else {
                    // Estimated as a 16-byte header plus 8 bytes per field.
                    bytes += 16L + vals.Length * 8L;
                    fields.Add(vals);
                }
                arrays.Add(null!);
            }
        }
        return new SimSnapshot(step, objects.ToArray(), fields.ToArray(), arrays.ToArray(), statics, bytes,
            sw.Elapsed.TotalMilliseconds) { _owners = walk.Owners, SharedCount = shared };
    }

    private static string ElementName(object o) => o.GetType().GetElementType()?.Name ?? o.GetType().Name;

    /// <summary>
    /// Nulls and strings are ignored. A boxed struct is searched for references without being
    /// recorded. A reference object is pushed only once, and only when its type is walked.
    /// </summary>
    private static void Visit(object? o, ref WalkState walk) {
        if (o is null or string) return;
        Type t = o.GetType();
        if (t.IsValueType) { VisitFields(o, Info(t), ref walk); return; }
        if (!Info(t).Walk || !walk.Seen.Add(o)) return;
        walk.Owners?.TryAdd(o, walk.Owner);
        walk.Pending.Push(o);
    }

    private static void VisitFields(object boxed, TypeInfo info, ref WalkState walk) {
        if (!info.HoldsRefs) return;
        object[] vals = new object[info.Fields.Length];
        info.Get(boxed, vals);
        for (int i = 0; i < vals.Length; i++) {
            if (!info.RefField[i]) continue;
            if (walk.Owners is not null) walk.Owner = info.Fields[i].DeclaringType!.Name + "." + info.Fields[i].Name;
            Visit(vals[i], ref walk);
        }
    }

    /// <summary>
    /// Writes the copies back into the same objects, skipping readonly statics. Objects made after
    /// the snapshot, and the contents of objects whose types aren't walked, are left as they are.
    /// </summary>
    public void Restore() {
        foreach ((FieldInfo f, object? v) in _statics) if (!f.IsInitOnly) f.SetValue(null, v);
        for (int i = 0; i < _objects.Length; i++) {
            object o = _objects[i];
            Array? a = _arrays[i];
            // The clone's elements are copied back into the live array across all of its
            // dimensions.
            if (a is not null) Array.Copy(a, (Array)o, a.Length);
            else Info(o.GetType()).Set(o, _fields[i]);
        }
    }

    // Objects and estimated bytes per type (and owner, when owners were tracked), largest first.
    public IEnumerable<(string Type, int Count, long Bytes)> Census() {
        Dictionary<string, (int Count, long Bytes)> byType = [];
        for (int i = 0; i < _objects.Length; i++) {
            Type t = _objects[i].GetType();
            Array? a = _arrays[i];
            // Arrays count Length times the larger of 8 and ElementSize, so a byte[100] counts
            // 800; other objects count 16 plus 8 per field. Entries are grouped by type name plus
            // owner, when one was recorded.
            long size = a is not null ? (long)a.Length * Math.Max(8, Info(t).ElementSize) : 16L + _fields[i].Length * 8L;
            string key = t.Name + (_owners is not null && _owners.TryGetValue(_objects[i], out string? owner) ? "  <- " + owner : "");
            byType[key] = byType.TryGetValue(key, out (int Count, long Bytes) c) ? (c.Count + 1, c.Bytes + size) : (1, size);
        }
        return byType.OrderByDescending(kv => kv.Value.Bytes).Select(kv => (kv.Key, kv.Value.Count, kv.Value.Bytes));
    }

    // Private fields of Dictionary and HashSet, for rebuilding their buckets after a load.
    private sealed class HashInfo {
        public FieldInfo Buckets = null!;
        public FieldInfo Entries = null!;
        public FieldInfo Count = null!;
        public FieldInfo Comparer = null!;
        public FieldInfo EntryHash = null!;
        public FieldInfo EntryNext = null!;
        public FieldInfo EntryKey = null!;
        public bool IntHash;  // HashSet's entries keep the hash as an int named HashCode, Dictionary's as a uint named hashCode
        public MethodInfo ComparerHash = null!;

        private static readonly Dictionary<Type, HashInfo?> _all = [];
        /// <summary>
        /// Finds the private fields that Rehash needs in Dictionary&lt;,&gt; and HashSet&lt;&gt; by
        /// name, caching the result per type, including null for every other type.
        /// </summary>
        public static HashInfo? For(Type t) {
            if (_all.TryGetValue(t, out HashInfo? h)) return h;
            h = null;
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                    || t.GetGenericTypeDefinition() == typeof(HashSet<>))) {
                bool set = t.GetGenericTypeDefinition() == typeof(HashSet<>);
                FieldInfo entries = t.GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)!;
                Type e = entries.FieldType.GetElementType()!;
                h = new HashInfo {
                    Buckets = t.GetField("_buckets", BindingFlags.Instance | BindingFlags.NonPublic)!,
                    Entries = entries,
                    Count = t.GetField("_count", BindingFlags.Instance | BindingFlags.NonPublic)!,
                    Comparer = t.GetField("_comparer", BindingFlags.Instance | BindingFlags.NonPublic)!,
                    EntryHash = e.GetField(set ? "HashCode" : "hashCode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!,
                    EntryNext = e.GetField(set ? "Next" : "next", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!,
                    EntryKey = e.GetField(set ? "Value" : "key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!,
                    IntHash = set,
                };
                Type arg = t.GetGenericArguments()[0];
                // IEqualityComparer<TKey>.GetHashCode, used when the comparer doesn't implement
                // the non-generic IEqualityComparer.
                h.ComparerHash = typeof(IEqualityComparer<>).MakeGenericType(arg).GetMethod("GetHashCode")!;
            }
            _all[t] = h;
            return h;
        }

        // Recomputes every used entry's hash with this run's comparer and relinks the buckets.
        public void Rehash(object collection) {
            // Does nothing when the collection has no buckets or entries yet.
            if (Buckets.GetValue(collection) is not int[] buckets || Entries.GetValue(collection) is not Array entries) return;
            // count is the number of entry slots ever used, so freed slots below it are visited
            // and then skipped by their next value.
            int count = (int)Count.GetValue(collection)!;
            object? comparer = Comparer.GetValue(collection);
            Array.Clear(buckets);
            for (int i = 0; i < count; i++) {
                object entry = entries.GetValue(i)!;
                if ((int)EntryNext.GetValue(entry)! < -1) continue;  // on the free list
                object? key = EntryKey.GetValue(entry);
                // A null key hashes to 0.
                int hash = key is null ? 0
                    : comparer is null ? key.GetHashCode()
                    : comparer is System.Collections.IEqualityComparer c ? c.GetHashCode(key)
                    : (int)ComparerHash.Invoke(comparer, [key])!;
                // The bucket is the hash taken as unsigned, modulo the bucket count; for example,
                // hash -1 with 7 buckets gives 4294967295 % 7 = 3.
                int bucket = (int)((uint)hash % (uint)buckets.Length);
                EntryHash.SetValue(entry, IntHash ? (object)hash : (object)(uint)hash);
                // Buckets hold the entry index plus one, with 0 meaning empty. Prepending entry i
                // therefore stores the old head minus one as its next (-1 ends a chain) and i + 1
                // as the new head.
                EntryNext.SetValue(entry, buckets[bucket] - 1);
                buckets[bucket] = i + 1;
                // entry is a boxed copy of the struct, so the changes reach the array only when it
                // is written back.
                entries.SetValue(entry, i);
            }
        }
    }

    // Writes a snapshot as a keyframe file. Objects of the base are referred to by index; others are declared in the header,
    // by their resolver's path, by their slot in a declared parent, or as new objects. A delta writes only the objects whose
    // copies changed since deltaFrom.
    public sealed class KeyframeWriter {
        /// <summary>
        /// Ids of objects outside the base, kept across Write calls so an object keeps the same id
        /// through a full keyframe and its deltas.
        /// </summary>
        private readonly Dictionary<object, int> _ids = new(ReferenceEqualityComparer.Instance);
        private readonly List<Type> _types = [];
        private readonly Dictionary<Type, int> _typeIndex = [];
        /// <summary>
        /// Header declarations in the order ids were assigned: kind 1 by resolver path, kind 2 by
        /// parent id and slot, kind 0 made new.
        /// </summary>
        private readonly List<(int Id, object O, byte Kind, string? Path, int ParentId, int Slot)> _declared = [];
        /// <summary>
        /// Objects the loading run will identify rather than make; only their records may use Keep.
        /// This set isn't cleared between writes.
        /// </summary>
        private readonly HashSet<object> _resolved = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<object> _declaredSet = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Objects referenced but not held by the snapshot, queued when declared so their current
        /// contents get a record.
        /// </summary>
        private readonly Queue<object> _extras = new();
        private readonly KeyframeBase _base;
        /// <summary>
        /// Arrays whose contents this write leaves out.
        /// </summary>
        private readonly HashSet<object> _skip = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Descriptions of the values the file can't hold, each written as null instead, kept
        /// sorted and without duplicates.
        /// </summary>
        public readonly SortedSet<string> Refused = new(StringComparer.Ordinal);
        private int _nextId;
        private BinaryWriter _w = null!;
        private SimSnapshot _snap = null!;
        private bool _keepOk;
        private string _where = "";
        private Dictionary<object, int> _snapIndex = null!, _prevIndex = null!;  // this snapshot's indices, and the delta base's

        public KeyframeWriter(KeyframeBase b) {
            _base = b;
            // New ids start after the base's objects, so an id below ObjectCount always means a
            // base index.
            _nextId = b.ObjectCount;
        }

        // What Write did, for the caller to summarise.
        public int LastRecords { get; private set; }
        public int LastDeclared { get; private set; }
        public int LastExtras { get; private set; }
        public int LastNewDelegates { get; private set; }

        /// <summary>
        /// Returns the file bytes for s. With deltaFrom, objects whose copy is the very one
        /// deltaFrom holds get no record, and the loader accepts such a file only right after
        /// loading deltaFrom's step.
        /// </summary>
        public byte[] Write(SimSnapshot s, SimSnapshot? deltaFrom = null) {
            // Per-write state is reset here, while _ids, _nextId and _resolved carry over.
            _types.Clear(); _typeIndex.Clear(); _declared.Clear(); _declaredSet.Clear(); _extras.Clear(); _skip.Clear();
            LastNewDelegates = LastExtras = 0;
            _snap = s;
            _snapIndex = new(s._objects.Length, ReferenceEqualityComparer.Instance);
            for (int i = 0; i < s._objects.Length; i++) _snapIndex[s._objects[i]] = i;
            _prevIndex = null!;
            if (deltaFrom != null) {
                _prevIndex = new(deltaFrom._objects.Length, ReferenceEqualityComparer.Instance);
                for (int i = 0; i < deltaFrom._objects.Length; i++) _prevIndex[deltaFrom._objects[i]] = i;
            }
            // Arrays in fields listed in KeyframeSkipsContents are written without their contents.
            for (int i = 0; i < s._objects.Length; i++) {
                object[]? f = s._fields[i];
                if (f is null) continue;
                int[] skip = SkipFields(s._objects[i].GetType());
                for (int k = 0; k < skip.Length; k++) if (f[skip[k]] is Array a) _skip.Add(a);
            }
            // Objects outside the base whose type has a resolver are declared first.
            for (int i = 0; i < s._objects.Length; i++) {
                object o = s._objects[i];
                // Declaring resolvable objects before the body means the objects reachable from
                // them get slot (kind 2) declarations before the body could declare them as new
                // objects.
                if (!_base.Index.ContainsKey(o) && KeyframeResolvers.ContainsKey(o.GetType())) Id(o);
            }

            MemoryStream body = new(1 << 20);
            _w = new BinaryWriter(body);
            // Statics are written with _keepOk off, so references held in statics are never kept.
            _keepOk = false;
            _w.Write7BitEncodedInt(s._statics.Length);
            foreach ((FieldInfo f, object? v) in s._statics) WriteValue(f.FieldType, v);
            int records = 0;
            for (int i = 0; i < s._objects.Length; i++) {
                object o = s._objects[i];
                // Take shares an unchanged copy with the previous snapshot by reference, so
                // reference equality with deltaFrom's copy means the object didn't change.
                if (_prevIndex is not null && _prevIndex.TryGetValue(o, out int pi)
                    && (s._arrays[i] is not null ? ReferenceEquals(s._arrays[i], deltaFrom!._arrays[pi])
                        : ReferenceEquals(s._fields[i], deltaFrom!._fields[pi]))) continue;  // unchanged since the delta base, the loader keeps what it has
                _w.Write7BitEncodedInt(Id(o));
                WriteContents(o, s._fields[i], s._arrays[i]);
                records++;
            }
            _keepOk = false;
            // Writing an extra can queue more extras; the loop runs until none remain.
            while (_extras.Count > 0) {
                object o = _extras.Dequeue();
                _w.Write7BitEncodedInt(Id(o));
                // an object the snapshot doesn't hold, written as it is now
                TypeInfo info = Info(o.GetType());
                object?[]? vals = null;
                if (o is not Array) { vals = new object[info.Fields.Length]; info.Get(o, vals!); }
                WriteContents(o, vals, o as Array);
                _keepOk = false;
                records++;
                LastExtras++;
            }
            // -1 tells the loader the records have ended.
            _w.Write7BitEncodedInt(-1);
            _w.Flush();
            LastRecords = records;
            LastDeclared = _declared.Count;

            // The ID table's content is known once the body's written, so it goes before the body in the file.
            MemoryStream file = new((int)body.Length + 4096);
            BinaryWriter w = new(file);
            w.Write(KeyframeMagic);
            w.Write(KeyframeVersion);
            w.Write(s.Step);
            // -1 marks a full keyframe.
            w.Write(deltaFrom is not null ? deltaFrom.Step : -1);
            w.Write(_base.ObjectCount);
            w.Write(_base.LeafCount);
            w.Write(_base.Signature);
            w.Write7BitEncodedInt(_types.Count);
            foreach (Type t in _types) w.Write(t.AssemblyQualifiedName!);
            w.Write7BitEncodedInt(_declared.Count);
            foreach ((int id, object o, byte kind, string? path, int pid, int slot) in _declared) {
                w.Write7BitEncodedInt(id);
                w.Write(kind);
                // header: true asserts the type was registered when the object was declared, since
                // the type table has already been written above.
                w.Write7BitEncodedInt(TypeRef(o.GetType(), true));
                if (kind == 1) w.Write(path!);
                else if (kind == 2) { w.Write7BitEncodedInt(pid); w.Write7BitEncodedInt(slot); }
                else if (o is Array arr) {
                    // rank and lengths, zero lower bounds assumed
                    w.Write7BitEncodedInt(arr.Rank);
                    for (int r = 0; r < arr.Rank; r++) w.Write7BitEncodedInt(arr.GetLength(r));
                } else w.Write7BitEncodedInt(0);
            }
            w.Flush();
            body.Position = 0;
            body.CopyTo(file);
            return file.ToArray();
        }

        /// <summary>
        /// Returns t's index in the file's type table, adding it on first use while the body is
        /// written.
        /// </summary>
        private int TypeRef(Type t, bool header = false) {
            if (!_typeIndex.TryGetValue(t, out int i)) {
                // Declared objects' types were registered when they were declared.
                if (header) throw new InvalidOperationException("type first seen in the header: " + t);
                _typeIndex[t] = i = _types.Count;
                _types.Add(t);
            }
            return i;
        }

        private int Id(object o) {
            // Base objects keep their index. Any other object gets the next free id once, and is
            // declared the first time a write needs it.
            if (_base.Index.TryGetValue(o, out int id)) return id;
            if (!_ids.TryGetValue(o, out id)) _ids[o] = id = _nextId++;
            // an object the delta base already held keeps its id without a new declaration
            if (_prevIndex is not null && _prevIndex.ContainsKey(o) && _snapIndex.ContainsKey(o)) return id;
            if (_declaredSet.Add(o)) {
                TypeRef(o.GetType());
                if (o is Array) TypeRef(o.GetType().GetElementType()!);
                // Only an object in this snapshot whose resolver returns a path becomes kind 1;
                // one whose Path returns null is declared new.
                if (_snapIndex.ContainsKey(o) && KeyframeResolvers.TryGetValue(o.GetType(), out (Func<object, string?> p, Func<string, object> s) r)
                    && r.p(o) is string path) {
                    _declared.Add((id, o, 1, path, 0, 0));
                    _resolved.Add(o);
                    DeclarePaths(o, id);
                } else {
                    _declared.Add((id, o, 0, null, 0, 0));
                    // A new object that the snapshot doesn't hold needs a record from the extras
                    // loop, because the snapshot loop won't write it.
                    if (!_snapIndex.ContainsKey(o)) _extras.Enqueue(o);
                }
            }
            return id;
        }

        // Declares the objects reachable from a resolved one by their parent and slot, breadth first. Objects this
        // snapshot doesn't hold aren't expanded.
        private void DeclarePaths(object root, int rootId) {
            Queue<(object O, int Id)> queue = new();
            queue.Enqueue((root, rootId));
            while (queue.Count > 0) {
                (object o, int oid) = queue.Dequeue();
                int i = _snapIndex[o];
                Array? arr = _snap._arrays[i];
                if (arr is not null) {
                    // Only rank-1 arrays of references are expanded; arrays of value types and
                    // multi-dimensional arrays declare nothing.
                    if (arr.Rank != 1 || arr.GetType().GetElementType()!.IsValueType) continue;
                    object[] els = Unsafe.As<object[]>(arr);
                    for (int k = 0; k < els.Length; k++) Slot(els[k], oid, k);
                } else {
                    TypeInfo info = Info(o.GetType());
                    object?[] vals = _snap._fields[i];
                    // The slot is the field's index in Info order, which the loader reads back as
                    // Info(parent).Fields[slot].
                    for (int k = 0; k < vals.Length; k++) if (!info.Fields[k].FieldType.IsValueType) Slot(vals[k], oid, k);
                }
            }
            void Slot(object? c, int parentId, int slot) {
                // Skips values that are written some other way (strings, boxes, base objects),
                // objects this snapshot doesn't hold, and anything already declared, which also
                // stops cycles.
                if (c is null or string || c.GetType().IsValueType
                    || _base.Index.ContainsKey(c) || !_snapIndex.ContainsKey(c) || !_declaredSet.Add(c)) return;
                if (!_ids.TryGetValue(c, out int id)) _ids[c] = id = _nextId++;
                TypeRef(c.GetType());
                _declared.Add((id, c, 2, null, parentId, slot));
                _resolved.Add(c);
                queue.Enqueue((c, id));
            }
        }

        /// <summary>
        /// Writes an object's record in the layout ReadContents reads. An array gets a skip byte,
        /// then its elements as raw bytes, references or values; an object gets every field by its
        /// declared type, in Info order.
        /// </summary>
        private void WriteContents(object o, object?[]? values, Array? array) {
            Type t = o.GetType();
            _where = t.Name;
            TypeInfo info = Info(t);
            // Only a resolved object is the same one in the loading run, so only its references may be kept as they are there.
            _keepOk = _resolved.Contains(o);
            if (array is not null) {
                if (_skip.Contains(o)) { _w.Write((byte)1); return; }  // contents not written
                _w.Write((byte)0);
                Type et = t.GetElementType()!;
                if (array.Rank != 1) {
                    if (Plain(et)) _w.Write(ArraySpan(array, Size(et)));
                    else { int[] ix = new int[array.Rank]; for (int i = 0; i < array.Length; i++) {
                            // The same row-major index decomposition the loader uses, with the
                            // last dimension fastest.
                            for (int k = array.Rank - 1, r = i; k >= 0; k--) { ix[k] = r % array.GetLength(k); r /= array.GetLength(k); }
                            WriteValue(et, array.GetValue(ix)); } }
                    return;
                }
                if (Plain(et)) { _w.Write(ArraySpan(array, Size(et))); return; }
                if (!et.IsValueType) {
                    object[] refs = Unsafe.As<object[]>(array);
                    for (int i = 0; i < refs.Length; i++) WriteRef(refs[i]);
                    return;
                }
                for (int i = 0; i < array.Length; i++) WriteValue(et, array.GetValue(i));
                return;
            }
            for (int i = 0; i < info.Fields.Length; i++) {
                _where = t.Name + "." + info.Fields[i].Name;
                WriteValue(info.Fields[i].FieldType, values![i]);
            }
        }

        // Values by their declared type, references by what they point at.
        private void WriteValue(Type declared, object? v) {
            if (declared.IsValueType) {
                Type? u = Nullable.GetUnderlyingType(declared);
                if (u is not null) {
                    _w.Write(v is not null);
                    if (v is not null) WriteValue(u, v);
                    return;
                }
                TypeInfo info = SimSnapshot.Info(declared);
                // A plain struct's bytes are copied straight from its box.
                if (Plain(declared)) { _w.Write(BoxBytes(v!, Size(declared))); return; }
                object[] vals = new object[info.Fields.Length];
                info.Get(v!, vals);
                for (int i = 0; i < vals.Length; i++) WriteValue(info.Fields[i].FieldType, vals[i]);
                return;
            }
            // A pointer field is recorded in Refused, and nothing is written for it.
            if (declared.IsPointer) { Refused.Add("pointer field " + declared); return; }
            WriteRef(v);
        }

        /// <summary>
        /// Base objects and leaves are tested first, so they are always written by number, even
        /// when they are also in the snapshot.
        /// </summary>
        private void WriteRef(object? o) {
            switch (o) {
                case null: _w.Write((byte)0); return;
                case string s: _w.Write((byte)3); _w.Write(s); return;
            }
            if (_base.Index.TryGetValue(o, out int id)) { _w.Write((byte)1); _w.Write7BitEncodedInt(id); return; }
            if (_base.LeafIndex.TryGetValue(o, out int leaf)) { _w.Write((byte)2); _w.Write7BitEncodedInt(leaf); return; }
            Type t = o.GetType();
            if (t.IsValueType) {
                // a boxed struct, written by value with its type
                _w.Write((byte)5);
                _w.Write7BitEncodedInt(TypeRef(t));
                WriteValue(t, o);
                return;
            }
            if (o is Delegate d) {
                LastNewDelegates++;
                _w.Write((byte)4);
                _w.Write7BitEncodedInt(TypeRef(t));
                Delegate[] inv = d.GetInvocationList();
                _w.Write7BitEncodedInt(inv.Length);
                foreach (Delegate e in inv) {
                    MethodInfo m = e.Method;
                    _w.Write7BitEncodedInt(TypeRef(m.DeclaringType!));
                    _w.Write(m.MetadataToken);
                    Type[] gen = m.IsGenericMethod ? m.GetGenericArguments() : Type.EmptyTypes;
                    _w.Write7BitEncodedInt(gen.Length);
                    foreach (Type ga in gen) _w.Write7BitEncodedInt(TypeRef(ga));
                    // The target is written as a reference too, and it is null for a static
                    // method.
                    WriteRef(e.Target);
                }
                return;
            }
            if (o is Type typeArg) {
                // the type itself, so the loader gets this run's Type object back
                _w.Write((byte)6);
                _w.Write7BitEncodedInt(TypeRef(typeArg));
                return;
            }
            // Objects in the snapshot, objects of walked types and plain object instances get an
            // id, and are declared if needed. Anything else, such as a StringBuilder, is written
            // as Keep inside a resolved object's record; elsewhere it is added to Refused and
            // written as null.
            if (_snapIndex.ContainsKey(o) || Info(t).Walk || t == typeof(object)) { _w.Write((byte)1); _w.Write7BitEncodedInt(Id(o)); return; }
            // Not something the file can hold: a resolved object keeps what the loading run has, anything else is refused.
            if (_keepOk) { _w.Write((byte)7); return; }
            Refused.Add((t.FullName ?? t.Name) + " in " + _where);
            _w.Write((byte)0);
        }
    }

}
