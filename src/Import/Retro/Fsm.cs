namespace MphRecomp.Import.Retro;

// An Echoes state machine (FSM2), as the runner walks it: states, transitions (a named
// condition with an argument and a NOT flag) and actions, each with an ordered list of links.
//   "FSM2"; u32 version; u32 state count; u32 transition count; u32 action count;
//   states { char[] name; links }; transitions { char[] name; float argument; u8 flag; links };
//   actions { char[] name; links }; links: u32 count, { u32 kind (0 state, 1 transition,
//   2 action); u32 index }.
public sealed class Fsm
{
    public bool IsFsm2;
    public readonly List<Node> States = new(), Transitions = new(), Actions = new();

    public enum Kind { State, Transition, Action }

    public readonly record struct Link(Kind Kind, int Index);

    public sealed class Node
    {
        public string Name = "";
        public float Arg;
        public int Extra;
        public readonly List<Link> Links = new();
    }

    public static Fsm Load(byte[] b)
    {
        if (b.Length < 20 || Be.U32(b, 0) != 0x4653_4D32) throw new InvalidDataException("not a state machine (FSM2)");
        var f = new Fsm { IsFsm2 = true };
        int o = 20;
        foreach (var (list, count) in new[] { (f.States, Be.I32(b, 8)), (f.Transitions, Be.I32(b, 12)), (f.Actions, Be.I32(b, 16)) })
            for (int i = 0; i < count; i++)
            {
                var n = new Node { Name = Be.CString(b, o, out o) };
                o++;
                if (list == f.Transitions) { n.Arg = Be.F32(b, o); n.Extra = b[o + 4]; o += 5; }
                for (int l = Be.I32(b, o); l > 0; l--, o += 8) n.Links.Add(new Link((Kind)Be.U32(b, o + 4), Be.I32(b, o + 8)));
                o += 4;
                list.Add(n);
            }
        return f;
    }
}
