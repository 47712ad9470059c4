// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. An entity's models, their placement and colour, whether it is hidden, and the frame a facing and up vector
// make.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public abstract partial class EntityBase
{
    private readonly List<ModelInstance> _models = new();

    /// <summary>A hidden entity is not drawn.</summary>
    public bool Hidden { get; set; }

    public IReadOnlyList<ModelInstance> GetModels() => _models;

    /// <summary>Adds the named model to the entity's models.</summary>
    public void SetUpModel(string name) => _models.Add(Read.GetModelInstance(name));

    protected virtual Matrix4 GetModelTransform(ModelInstance inst, int index) => Matrix4.CreateTranslation(Position);

    protected virtual int GetModelRecolor(ModelInstance inst, int index) => Recolor;

    /// <summary>The frame whose rows are the right vector (up × facing), up and facing.</summary>
    public static Matrix4 GetTransformMatrix(Vector3 facing, Vector3 up)
    {
        Vector3 right = Vector3.Cross(up, facing).Normalized();
        return new Matrix4(new Vector4(right, 0), new Vector4(up, 0), new Vector4(facing, 0), Vector4.UnitW);
    }

    /// <summary>The same frame, placed at the position.</summary>
    public static Matrix4 GetTransformMatrix(Vector3 facing, Vector3 up, Vector3 position)
    {
        Matrix4 m = GetTransformMatrix(facing, up);
        m.Row3 = new Vector4(position, 1);
        return m;
    }
}
