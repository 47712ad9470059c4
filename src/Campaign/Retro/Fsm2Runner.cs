using MphRecomp.Import.Retro;

namespace MphRecomp.Campaign.Retro;

// Walks an Echoes FSM2: from a state, the first of its links that leads somewhere is taken - a state
// link directly, a transition link when its condition holds, an action link after its action runs and
// one of its own links leads on.
public sealed class Fsm2Runner
{
    public readonly Fsm Machine;
    /// <summary>
    /// -1 until Start or Force. Tick does nothing before then.
    /// </summary>
    public int State { get; private set; } = -1;
    public float TimeInState { get; private set; }

    public string StateName => State >= 0 ? Machine.States[State].Name : "";

    // Evaluate a GHAscript transition condition for the runner's host.
    public Func<string, float, bool> Condition = (_, _) => false;

    // Run a GHAscript action body for the host.
    public Action<string>? Do;
    public Action<int, int>? Entered;   // (from, to)

    public Fsm2Runner(Fsm machine)
    {
        if (!machine.IsFsm2 || machine.States.Count == 0)
            throw new ArgumentException("not an FSM2 state machine");
        Machine = machine;
    }

    // Bring the machine to its start state and settle it exactly as a transition into it would.
    public void Start(int state = 0)
    {
        Go(state);
        Settle();
    }

    // One step: count the time in the state, then take whatever way out it has now.
    public void Tick(float dt)
    {
        if (State < 0)
            return;
        // Time is added before the links are checked.
        TimeInState += dt;
        int? next = Next(State);
        if (next is int next0)
        {
            // At most one move per tick, plus any pass-through hops.
            Go(next0);
            Settle();
        }
    }

    // Force a state - runs the same walk from the new state.
    public void Force(int state)
    {
        Go(state);
        Settle();
    }

    // A state by name, searching after `after`. -1 if there is none.
    public int Find(string name, int after = -1)
    {
        for (int i = after + 1; i < Machine.States.Count; i++)
        {
            if (Machine.States[i].Name == name)
                return i;
        }
        return -1;
    }

    private void Settle()
    {
        // Pass-through states are left again at once.
        for (int hop = 0; hop < 8 && IsPassThrough(State); hop++)
        {
            if (Next(State) is not int next)
                break;
            Go(next);
        }
    }

    // The states the machine only passes through: Null and Start.
    private bool IsPassThrough(int s)
    {
        string name = Machine.States[s].Name;
        return name == "Null" || name == "Start";
    }

    private void Go(int to)
    {
        int was = State;
        State = to;
        TimeInState = 0;
        // Fires on every hop and even when re-entering the same state. Forcing the current state
        // still resets TimeInState.
        Entered?.Invoke(was, to);
    }

    // The first link of the state that leads somewhere, else none.
    private int? Next(int s)
    {
        // Link order is priority: the first one that leads somewhere wins.
        foreach (Fsm.Link l in Machine.States[s].Links)
        {
            if (l.Kind == Fsm.Kind.State)
                return l.Index;
            if (l.Kind == Fsm.Kind.Transition && Resolve(l.Index, 0) is int t)
                return t;
            if (l.Kind == Fsm.Kind.Action && RunAction(l.Index, 0) is int p)
                return p;
        }
        return null;
    }

    private int? RunAction(int a, int depth)
    {
        // Chains nested deeper than 9 links, or a missing index, lead nowhere.
        if (depth > 8 || a >= Machine.Actions.Count)
            return null;
        var node = Machine.Actions[a];
        // The action runs even when none of its links lead on, so it can run again every tick
        // without a state change.
        Do?.Invoke(node.Name);
        return Follow(node, depth);
    }

    private int? Follow(Fsm.Node n, int depth)
    {
        foreach (Fsm.Link l in n.Links)
        {
            if (l.Kind == Fsm.Kind.State)
                return l.Index;
            if (l.Kind == Fsm.Kind.Transition && Resolve(l.Index, depth + 1) is int t)
                return t;
            if (l.Kind == Fsm.Kind.Action && RunAction(l.Index, depth + 1) is int p)
                return p;
        }
        return null;
    }

    private int? Resolve(int t, int depth)
    {
        if (depth > 8 || t >= Machine.Transitions.Count)
            return null;
        var node = Machine.Transitions[t];
        bool ok = Condition(node.Name, node.Arg);
        // Extra 1 inverts the condition before its links are followed.
        if (node.Extra == 1)    // NOT flag
            ok = !ok;
        return ok ? Follow(node, depth) : null;
    }
}
