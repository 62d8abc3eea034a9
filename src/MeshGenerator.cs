/*
 * Accumulates textured quads into shared vertex lists and writes them to a Unity mesh with quad
 * topology. AddBox calls AddQuad once per face, and that AddQuad works out four corners from the
 * box and face. The Vertex overload then appends their indices after FindVertexIndex has
 * deduplicated each corner and derived its normal, UV and colour. Data builds up across calls
 * until Clear; UpdateMesh copies the current state without resetting it.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeshGenerator
{
    private readonly float _scale;
    private readonly Vector3 _offset;
    /// <summary>
    /// Maps each distinct Vertex to its slot in the parallel position, normal, UV and colour lists,
    /// which always grow together.
    /// </summary>
    private readonly Dictionary<Vertex, int> _vertexDict = new Dictionary<Vertex, int>();
    private readonly List<Vector3> _vertices = new List<Vector3>();
    private readonly List<Vector3> _normals = new List<Vector3>();
    private readonly List<Vector2> _texCoords = new List<Vector2>();
    private readonly List<Color> _colors = new List<Color>();
    private readonly List<int> _indices = new List<int>();

    public MeshGenerator(float scale) : this(scale, Vector3.zero) { }

    public MeshGenerator(float scale, Vector3 offset)
    {
        _scale = scale;
        _offset = offset;
    }

    public void Clear()
    {
        _vertexDict.Clear();
        _vertices.Clear();
        _normals.Clear();
        _texCoords.Clear();
        _colors.Clear();
        _indices.Clear();
    }

    private int FindVertexIndex(Vertex vert)
    {
        int index;
        if (_vertexDict.TryGetValue(vert, out index))
            return index;

        index = _vertices.Count;
        // pos is scaled but not offset, and the UVs below are taken from it before the offset is
        // added.
        var pos = new Vector3(vert.Position.X, vert.Position.Y, vert.Position.Z) * _scale;
        _vertexDict.Add(vert, index);
        _vertices.Add(pos + _offset);
        
        var normal = Vector3.zero;
        var uv = Vector2.zero;
        // Shifting the face value right by one gives its axis: 0 for X, 1 for Y, 2 for Z. The low
        // bit separates Min from Max faces, as in AddQuad.
        switch ((int)vert.Face >> 1)
        {
            case 0:
                normal = new Vector3(-1, 0, 0);
                uv = new Vector2(1 - pos.z, pos.y);
                break;
            case 1:
                normal = new Vector3(0, -1, 0);
                uv = new Vector2(pos.x, pos.z);
                break;
            case 2:
                normal = new Vector3(0, 0, -1);
                uv = new Vector2(pos.x, pos.y);
                break;
        }
        // Max faces get the opposite normal and a mirrored u coordinate.
        if ((vert.Face & Octree.Face.XMax) == Octree.Face.XMax)
        {
            normal = -normal;
            uv = new Vector2(1 - uv.x, uv.y);
        }
        _normals.Add(normal);
        // Dividing by the scale gives UVs in unscaled grid units, so the UV span per unit stays
        // the same at any scale.
        _texCoords.Add(uv/_scale);
        // The image value is carried in the alpha channel; the byte cast keeps only its low eight
        // bits.
        _colors.Add(new Color32(255, 255, 255, (byte)vert.Value));

        return index;
    }

    public void AddQuad(Vertex a, Vertex b, Vertex c, Vertex d)
    {
        _indices.Add(FindVertexIndex(a));
        _indices.Add(FindVertexIndex(b));
        _indices.Add(FindVertexIndex(c));
        _indices.Add(FindVertexIndex(d));
    }

    public void AddQuad(Vector3i min, Vector3i max, Octree.Face face, int imageValue)
    {
        var faceIndex = (int)face;
        var faceVector = Vector3i.Zero;
        // faceVector measures the box only along the face's own axis.
        switch (faceIndex >> 1)
        {
            case 0:
                faceVector = Vector3i.UnitX*(max.X - min.X);
                break;
            case 1:
                faceVector = Vector3i.UnitY*(max.Y - min.Y);
                break;
            case 2:
                faceVector = Vector3i.UnitZ*(max.Z - min.Z);
                break;
        }

        Vector3i right, forward;
        // right and forward are faceVector rotated onto the other two axes, so the quad is a
        // square whose side equals that extent. Max faces swap them to reverse the winding. For
        // example, XMin of (0,0,0)-(1,1,1) gives right (0,0,1), forward (0,1,0) and corners
        // (0,0,0), (0,0,1), (0,1,1), (0,1,0).
        if ((faceIndex & 1) == 0)
        {
            right = new Vector3i(faceVector.Y, faceVector.Z, faceVector.X);
            forward = new Vector3i(faceVector.Z, faceVector.X, faceVector.Y);
        }
        else
        {
            right = new Vector3i(faceVector.Z, faceVector.X, faceVector.Y);
            forward = new Vector3i(faceVector.Y, faceVector.Z, faceVector.X);
        }

        // Max faces sit on the far side of the box, one extent along the axis.
        var posVector = (faceIndex & 1) == 0 ? min : min + faceVector;
        var a = posVector + right;
        var b = a + forward;
        var c = posVector + forward;

        AddQuad(new Vertex(posVector, face, imageValue),
            new Vertex(a, face, imageValue),
            new Vertex(b, face, imageValue),
            new Vertex(c, face, imageValue));
    }

    public void AddBox(Vector3i min, Vector3i max, int xMinValue, int xMaxValue, int yMinValue, int yMaxValue, int zMinValue, int zMaxValue)
    {
        AddQuad(min, max, Octree.Face.XMin, xMinValue);
        AddQuad(min, max, Octree.Face.XMax, xMaxValue);
        AddQuad(min, max, Octree.Face.YMin, yMinValue);
        AddQuad(min, max, Octree.Face.YMax, yMaxValue);
        AddQuad(min, max, Octree.Face.ZMin, zMinValue);
        AddQuad(min, max, Octree.Face.ZMax, zMaxValue);
    }

    public void UpdateMesh(Mesh mesh)
    {
        mesh.Clear(false);
        mesh.vertices = _vertices.ToArray();
        mesh.normals = _normals.ToArray();
        mesh.uv = _texCoords.ToArray();
        mesh.colors = _colors.ToArray();
        // Quads topology reads the index list four at a time, matching the four indices each
        // AddQuad appends.
        mesh.SetIndices(_indices.ToArray(), MeshTopology.Quads, 0);
    }
}

// A quad's corner; corners equal in all three share one vertex.
public readonly record struct Vertex(Vector3i Position, Octree.Face Face, int Value);
