/*
 * Applies a keyframe file to this run's live objects in a fixed order: header checks, a type
 * table, declared objects that are made or resolved, static values, then records that each
 * overwrite one object until a negative id ends them. Ids below the base count name base objects,
 * going through the KeyframeMap when the file was prepared in another run. Higher ids name objects
 * the header declared, and _made keeps these across deltas. A delta must follow the step last
 * loaded, and hash containers touched by the load are rehashed at the end. A file that doesn't fit
 * comes back as a message, while malformed data throws InvalidDataException.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MphRecomp.Replay;

// Reads back what a writer wrote, and declares objects the same way the writer did, so a file's references resolve.
public partial class SimSnapshot {
    public sealed class KeyframeLoader {
        /// <summary>
        /// Method cache shared by all loaders, keyed by declaring type and metadata token.
        /// </summary>
        private static readonly Dictionary<(Type Declaring, int Token), MethodInfo> _methods = [];
        /// <summary>
        /// Objects by file id: the ones the header declared, plus base objects that Obj made fresh
        /// because the map had no match.
        /// </summary>
        private readonly Dictionary<int, object> _made = [];
        private readonly KeyframeBase _base;
        private readonly HashSet<object> _loaded = new(ReferenceEqualityComparer.Instance);  // what the file listed, for which ones to rehash
        private readonly KeyframeMap _map;
        /// <summary>
        /// Ids below this refer to the base. With a map it is the prepared base's object count,
        /// because the writer in the preparing run numbered new objects from there.
        /// </summary>
        private readonly int _baseCount;
        private readonly HashSet<object> _fresh = new(ReferenceEqualityComparer.Instance);  // made fresh, for missing-copy errors
        /// <summary>
        /// _field and _array only feed Where for error messages.
        /// </summary>
        private FieldInfo _field = null!;
        private BinaryReader _r = null!;
        private Type _array = null!;
        private Type[] _types = [];

        /// <summary>
        /// The map is optional; without one, the file must have been written against b itself.
        /// </summary>
        public KeyframeLoader(KeyframeBase b, KeyframeMap map = null!) { _base = b; _map = map; _baseCount = map?.PreparedObjects ?? b.ObjectCount; }

        /// <summary>
        /// The step of the last file loaded, or 0 before any load. A delta file names the step it
        /// was written against, and that step must equal this.
        /// </summary>
        public int Step { get; private set; }
        /// <summary>
        /// Counts, per load, the arrays whose contents the file left out and that aren't this run's
        /// step-0 objects; those arrays keep whatever they hold.
        /// </summary>
        public int LastSkipped { get; private set; }

        // Returns null when the file loaded, otherwise why it doesn't fit this run.
        public string? Load(byte[] data) {
            _r = new BinaryReader(new MemoryStream(data, writable: false));
            if (_r.ReadUInt32() != KeyframeMagic || _r.ReadInt32() != KeyframeVersion) return "not a keyframe of this version";
            int step = _r.ReadInt32();
            int deltaFrom = _r.ReadInt32();
            int objectCount = _r.ReadInt32();
            int leafCount = _r.ReadInt32();
            // The signature belongs to the base the file was written against, so with a map only
            // the counts are compared; without one, the counts and signature must all equal this
            // run's base.
            ulong sig = _r.ReadUInt64();
            // against the map's prepared base when there is one, otherwise against this run's own base
            if (_map is not null ? objectCount != _map.PreparedObjects || leafCount != _map.PreparedLeaves
                : objectCount != _base.ObjectCount || leafCount != _base.LeafCount || sig != _base.Signature)
                return $"the match started differently here (step-0 walk differs)";
            // deltaFrom is -1 for a full keyframe. A delta only applies on top of the step it was
            // written against; for example, a delta from step 300 needs Step == 300 from an
            // earlier load.
            if (deltaFrom >= 0 && deltaFrom != Step) return $"a delta from step {deltaFrom}; step {Step} is loaded";

            // Types are named by assembly-qualified name, and the rest of the file refers to them
            // by their index in this table.
            _types = new Type[_r.Read7BitEncodedInt()];
            for (int i = 0; i < _types.Length; i++) {
                string name = _r.ReadString();
                Type? t = Type.GetType(name, throwOnError: false);
                if (t is null) return "unknown type " + name;
                _types[i] = t;
            }

            // Declared objects first, so records can refer to them.
            bool full = deltaFrom < 0;
            // A full keyframe starts id numbering over. A delta keeps earlier declarations,
            // because the writer doesn't declare an object again when the delta base already held
            // it.
            if (full) { _made.Clear(); _fresh.Clear(); }
            _loaded.Clear();
            _field = null!;
            int declared = _r.Read7BitEncodedInt();
            // newOnes catches two declarations that resolve to the same live object. Kind 0
            // objects are always new, so they aren't checked.
            HashSet<object> newOnes = new(ReferenceEqualityComparer.Instance);
            for (int d = 0; d < declared; d++) {
                int id = _r.Read7BitEncodedInt();
                byte kind = _r.ReadByte();
                Type t = _types[_r.Read7BitEncodedInt()];
                object o;
                // Kind 1: the resolver registered for the declared type finds the object by its
                // path, and the result must have exactly that type.
                if (kind == 1) {
                    string path = _r.ReadString();
                    o = KeyframeResolvers.TryGetValue(t, out (Func<object, string?> Path, Func<string, object> Resolve) r)
                        ? r.Resolve(path) : null!;
                    if (o is null || o.GetType() != t) return $"{t.Name} '{path}' isn't here";
                } else if (kind == 2) {
                    // Kind 2: the object is read from a field or element of a parent that is a
                    // base object or was declared earlier; the writer declares parents breadth
                    // first, so the parent's id already resolves. For an object parent the slot is
                    // a field index in Info order, and for an array it is an element index. A slot
                    // out of range gives null and fails below.
                    object parent = Obj(_r.Read7BitEncodedInt());
                    int slot = _r.Read7BitEncodedInt();
                    o = (parent as Array) switch {
                        Array arr => slot < arr.Length ? arr.GetValue(slot)! : null!,
                        _ => slot < Info(parent.GetType()).Fields.Length ? Info(parent.GetType()).Fields[slot].GetValue(parent)! : null!
                    };
                    if (o is null || o.GetType() != t) return $"a {t.Name} of a resolved {parent.GetType().Name} isn't here";
                } else {
                    int rank = _r.Read7BitEncodedInt();
                    // Kind 0: a new object made without running any constructor, or an array with
                    // the given rank and lengths and zero lower bounds. Its contents come later,
                    // from its record.
                    if (rank == 0) o = RuntimeHelpers.GetUninitializedObject(t);
                    else {
                        int[] lengths = new int[rank];
                        for (int k = 0; k < rank; k++) lengths[k] = _r.Read7BitEncodedInt();
                        o = Array.CreateInstance(t.GetElementType()!, lengths);
                    }
                }
                if (kind != 0 && !newOnes.Add(o)) return "two " + t.Name + "s resolve to one";
                _made[id] = o;
            }

            int staticCount = _r.Read7BitEncodedInt();
            // The file's statics line up by position with the map's Statics or with this run's
            // static field list, so the counts must be equal.
            if (staticCount != (_map?.Statics.Length ?? _staticFields.Count)) return "a different set of static fields";
            object?[] statics = new object[staticCount];
            // All static values are read before any is assigned, so a read that throws partway
            // leaves the statics as they were.
            for (int i = 0; i < staticCount; i++) { _field = _map?.Statics[i] ?? _staticFields[i]; statics[i] = ReadValue(_field.FieldType); }
            // read-only statics are skipped, assigning one is illegal outside its own type's constructor
            for (int i = 0; i < staticCount; i++) {
                FieldInfo f = _map?.Statics[i] ?? _staticFields[i];
                // With a map, SetStatic already excludes readonly statics and statics that are
                // missing from this run's list.
                if (_map is not null ? _map.SetStatic[i] : !f.IsInitOnly) f.SetValue(null, statics[i]);
            }
            LastSkipped = 0;

            // Each record is an id followed by that object's contents, and the writer ends the
            // list with -1.
            for (int rec; (rec = _r.Read7BitEncodedInt()) >= 0;) {
                object o = Obj(rec);
                // _loaded remembers what was overwritten, so the rehash pass below knows which
                // containers to rebuild.
                _loaded.Add(o);
                ReadContents(o);
            }
            // Hash containers whose own record, buckets or entries were loaded get their buckets rebuilt with this run's hashes.
            foreach (object o in _base.Hashed.Concat(_made.Values)) {
                HashInfo? info = HashInfo.For(o.GetType());
                if (info is null) continue;
                if (!_loaded.Contains(o)) {
                    object? buckets = info.Buckets.GetValue(o);
                    if (buckets is null || !_loaded.Contains(buckets)) {
                        object? entries = info.Entries.GetValue(o);
                        if (entries is null || !_loaded.Contains(entries)) continue;
                    }
                }
                info.Rehash(o);
            }

            // Step is only updated when the whole file has loaded; an early return leaves it at
            // the previous value.
            Step = step;
            return null;
        }

        // A base object: this run's own, the map's match, or one made fresh for an unmatched prepared object.
        private object Obj(int id) {
            // Ids at or above the base count must have been declared in this load or in an earlier
            // one since the last full load; an unknown id throws from the dictionary lookup.
            if (id >= _baseCount) return _made[id];
            if (_map is null) return _base.Obj(id);
            object? o = _map.Objects[id];
            if (o is not null) return o;
            // An unmatched prepared object is made on first use, with the prepared type and, for
            // an array, the prepared lengths. Later references to the same id reuse it. _fresh
            // marks it because it holds none of the prepared run's contents.
            if (!_made.TryGetValue(id, out o)) {
                int[]? lengths = _map.ObjectLengths[id];
                o = lengths is not null
                    ? Array.CreateInstance(_map.ObjectTypes[id].GetElementType()!, lengths)
                    : RuntimeHelpers.GetUninitializedObject(_map.ObjectTypes[id]);
                _made[id] = o;
                _fresh.Add(o);
            }
            return o;
        }

        /// <summary>
        /// Names the static field, array element type or record being read, for use in error
        /// messages.
        /// </summary>
        private string Where => _field != null ? _field.DeclaringType?.Name + "." + _field.Name
            : _array != null ? "a " + _array.Name + "'s element" : "a keyframe record";

        private void ReadContents(object o) {
            Type t = o.GetType();
            TypeInfo info = Info(t);
            _array = null!;
            if (o is Array array) {
                _field = null!;
                _array = t;
                // Byte 1 means the writer left the contents out because the array sits in a
                // KeyframeSkipsContents field; the array keeps what it holds here.
                if (_r.ReadByte() == 1) {
                    if (Unknown(o)) LastSkipped++;
                    return;
                }
                Type et = t.GetElementType()!;
                if (array.Rank != 1) {
                    // A multi-dimensional array of plain elements is read as raw bytes. Otherwise,
                    // element i maps to indices in row-major order with the last dimension
                    // fastest: for lengths [2, 3] and i = 4, ix[1] = 4 % 3 = 1, then r = 1 and
                    // ix[0] = 1 % 2 = 1.
                    if (Plain(et)) _r.Read(ArraySpan(array, Size(et)));
                    else { int[] ix = new int[array.Rank]; for (int i = 0; i < array.Length; i++) {
                            // A kept element stays as it is in a live array. A freshly made array
                            // has nothing to keep, so Keep there throws.
                            for (int k = array.Rank - 1, r = i; k >= 0; k--) { ix[k] = r % array.GetLength(k); r /= array.GetLength(k); }
                            object? v = ReadValue(et); if (v != Keep) array.SetValue(v, ix); else if (_fresh.Contains(o)) throw new InvalidDataException(Where + ": file data kept in a " + t.Name + " this copy doesn't have"); } }
                    return;
                }
                // Plain element types are copied straight into the array's memory, the same way
                // the writer wrote them.
                if (Plain(et)) { _r.Read(ArraySpan(array, Size(et))); return; }
                if (!et.IsValueType) {
                    // Any array with a reference element type is reinterpreted as object[], so its
                    // elements are assigned by index.
                    object[] refs = Unsafe.As<object[]>(array);
                    for (int i = 0; i < refs.Length; i++) { object? v = ReadRef(); if (v != Keep) refs[i] = v!; else if (_fresh.Contains(o)) throw new InvalidDataException(Where + ": file data kept in a " + t.Name + " this copy doesn't have"); }
                    return;
                }
                for (int i = 0; i < array.Length; i++) array.SetValue(ReadValue(et), i);
                return;
            }
            // Fields are read into values and then assigned together by info.Set, so a type
            // mismatch found while reading leaves the object unchanged.
            object?[] values = new object[info.Fields.Length];
            object?[]? orig = null;
            for (int i = 0; i < values.Length; i++) {
                _field = info.Fields[i];
                values[i] = ReadValue(info.Fields[i].FieldType);
                // orig is fetched once, the first time a field is kept, and then supplies the
                // current value of every kept field.
                if (values[i] == Keep) {
                    if (_fresh.Contains(o)) throw new InvalidDataException(Where + ": file data kept in a " + t.Name + " this copy doesn't have");
                    // kept: the field keeps the value it has in this run
                    orig ??= new object[values.Length]; info.Get(o, orig!); values[i] = orig[i];
                }
                // The check reports the field and the type read, for example a String read for an
                // Int32[] field, rather than a cast failure inside the setter.
                if (values[i] is object got && !info.Fields[i].FieldType.IsInstanceOfType(got))
                    throw new InvalidDataException($"{got.GetType().Name} read for {t.Name}.{info.Fields[i].Name}");
            }
            info.Set(o, values!);
        }

        /// <summary>
        /// True when the object isn't one of this run's step-0 objects.
        /// </summary>
        private bool Unknown(object o) => !_base.Index.ContainsKey(o);

        /// <summary>
        /// Reads a value laid out by its declared type: a nullable is a flag followed by its value,
        /// a plain struct is raw bytes, any other struct is its fields in Info order, and a
        /// reference goes through ReadRef.
        /// </summary>
        private object? ReadValue(Type declared) {
            if (declared.IsValueType) {
                Type? u = Nullable.GetUnderlyingType(declared);
                if (u is not null) return _r.ReadBoolean() ? ReadValue(u) : null;
                TypeInfo info = SimSnapshot.Info(declared);
                // The struct is built inside a box, which FieldInfo.SetValue changes in place, and
                // it is returned boxed.
                object box = RuntimeHelpers.GetUninitializedObject(declared);
                if (Plain(declared)) { _r.Read(BoxSpan(box, Size(declared))); return box; }
                for (int i = 0; i < info.Fields.Length; i++) {
                    object? fv = ReadValue(info.Fields[i].FieldType);
                    if (fv == Keep) throw new InvalidDataException("kept file data inside a struct");
                    info.Fields[i].SetValue(box, fv);
                }
                return box;
            }
            return ReadRef();
        }

        /// <summary>
        /// Tags follow KeyframeWriter.WriteRef: 0 null, 1 object id, 2 leaf number, 3 string, 4
        /// delegate, 5 boxed struct with its type, 6 a Type, and 7 Keep, the sentinel that tells
        /// the caller to leave the current value.
        /// </summary>
        private object? ReadRef() {
            switch (_r.ReadByte()) {
                case 0: return null;
                case 1: return Obj(_r.Read7BitEncodedInt());
                // Without a map, leaf numbers index this run's own base. With one, an unmatched
                // prepared leaf is an error only when a file refers to it.
                case 2: { int leaf = _r.Read7BitEncodedInt(); return _map is null ? _base.Leaves[leaf]
                    : _map.Leaves[leaf] ?? throw new InvalidDataException(Where + " holds a " + _map.LeafTypes[leaf].Name + " this copy doesn't have"); }
                case 3: return _r.ReadString();
                case 4: {
                    Type dt = _types[_r.Read7BitEncodedInt()];
                    int n = _r.Read7BitEncodedInt();
                    Delegate? d = null;
                    // Each entry of the invocation list is rebuilt and combined in order. Combine
                    // with a null first argument returns the entry itself, so a single-method
                    // delegate comes back unwrapped.
                    for (int i = 0; i < n; i++) {
                        // method by declaring type and token, generic arguments by type
                        Type dn = _types[_r.Read7BitEncodedInt()];
                        int token = _r.ReadInt32();
                        Type[] gen = new Type[_r.Read7BitEncodedInt()];
                        for (int g = 0; g < gen.Length; g++) gen[g] = _types[_r.Read7BitEncodedInt()];
                        object target = ReadRef()!;
                        MethodInfo m = Method(dn, token);
                        if (gen.Length > 0) m = m.MakeGenericMethod(gen);
                        // A static method with no target gives an unbound static delegate;
                        // otherwise the target is bound as the instance, or as the first argument
                        // of a static method.
                        Delegate one = m.IsStatic && target is null ? Delegate.CreateDelegate(dt, m)
                            : Delegate.CreateDelegate(dt, target, m);
                        d = Delegate.Combine(d, one);
                    }
                    return d;
                }
                case 5: return ReadValue(_types[_r.Read7BitEncodedInt()]);
                case 6: return _types[_r.Read7BitEncodedInt()];
                case 7: return Keep;
                default: throw new InvalidDataException("bad reference tag");
            }
        }

        /// <summary>
        /// Finds a method by its metadata token among the declaring type's own methods and caches
        /// it. First throws when no method has that token.
        /// </summary>
        private static MethodInfo Method(Type declaring, int token) {
            if (_methods.TryGetValue((declaring, token), out MethodInfo? m)) return m;
            m = declaring.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .First(x => x.MetadataToken == token);
            _methods[(declaring, token)] = m;
            return m;
        }
    }

}
