// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A room's bot nodes: sets of node lists, which sets are switched on, and each node's place and links.
using OpenTK.Mathematics;

namespace MphRead.Formats;

public class NodeData
{
    public NodeData(IReadOnlyList<IReadOnlyList<IReadOnlyList<NodeData3>>> data, IReadOnlyList<int> setIndices)
    {
        Data = data;
        SetIndices = setIndices;
        SetSelector = new bool[setIndices.Count];
    }

    public IReadOnlyList<IReadOnlyList<IReadOnlyList<NodeData3>>> Data { get; }
    public IReadOnlyList<int> SetIndices { get; }
    public bool[] SetSelector { get; }
}

/// <summary>One node: its id, where it is, and its link values to the other nodes of its list.</summary>
public class NodeData3
{
    public NodeData3(int id, int index1, Vector3 position, IReadOnlyList<int> values)
        => (Id, Index1, Position, Values) = (id, index1, position, values);

    public int Id { get; }
    public int Index1 { get; }
    public Vector3 Position { get; }
    public IReadOnlyList<int> Values { get; }
}
