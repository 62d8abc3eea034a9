/*
 * Stores a cubic region of block values as an octree, with 0 as air, and keeps per-face caches so
 * meshing can draw one quad per uniform face. Vector3i supplies the integer coordinate math. Set
 * and Load descend through SetInternal, which splits leaves, merges children that end up uniform
 * and refreshes face caches on the way back up. Subdivide and RecombineInternal re-link each
 * node's neighbours, reaching other roots through Sandbox.FindRelative. GenerateMesh reads those
 * links and caches to skip hidden faces, and Save and Load share one preorder layout.
 */
using System;
using System.IO;
using UnityEngine;
using Valve.VR;

/// <summary>
/// Immutable integer triple whose operators all work per component, so / truncates toward zero
/// while &gt;&gt; floors: -1 / 8 is 0 but -1 &gt;&gt; 3 is -1.
/// </summary>
public struct Vector3i {
  public readonly int X, Y, Z;

  public static readonly Vector3i Zero = new Vector3i(0, 0, 0);
  public static readonly Vector3i One = new Vector3i(1, 1, 1);
  public static readonly Vector3i UnitX = new Vector3i(1, 0, 0);
  public static readonly Vector3i UnitY = new Vector3i(0, 1, 0);
  public static readonly Vector3i UnitZ = new Vector3i(0, 0, 1);

  public Vector3i(int x, int y, int z) { X = x; Y = y; Z = z; }

  #region Conversion

  /// <summary>
  /// Math.Round's default midpoint rule rounds to even, so 2.5 becomes 2 and 3.5 becomes 4.
  /// </summary>
  public Vector3i(Vector3 vec) { X = (int) Math.Round(vec.x); Y = (int) Math.Round(vec.y); Z = (int) Math.Round(vec.z); }

  public static implicit operator Vector3(Vector3i i) => new Vector3(i.X, i.Y, i.Z);

  #endregion
  #region Comparison

  public static bool operator==(Vector3i a, Vector3i b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator!=(Vector3i a, Vector3i b) => !(a == b);

  public override bool Equals(object obj) => obj is Vector3i && this == (Vector3i) obj;
  public override int GetHashCode() => (X * 397) ^ ((Y * 397) ^ (Z * 397));

  /// <summary>
  /// With (1, 2, 4) this packs per-axis 0/1 half bits into a child index; with a unit axis it picks
  /// one component.
  /// </summary>
  public int Dot(Vector3i rhs) => X * rhs.X + Y * rhs.Y + Z * rhs.Z;

  #endregion
  #region Scaling

  public static Vector3i operator+(Vector3i lhs, int rhs) => new Vector3i(lhs.X + rhs, lhs.Y + rhs, lhs.Z + rhs);
  public static Vector3i operator-(Vector3i lhs, int rhs) => new Vector3i(lhs.X - rhs, lhs.Y - rhs, lhs.Z - rhs);
  public static Vector3i operator*(Vector3i lhs, int rhs) => new Vector3i(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs);
  public static Vector3 operator*(Vector3i lhs, float rhs) => new Vector3(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs);
  public static Vector3i operator/(Vector3i lhs, int rhs) => new Vector3i(lhs.X / rhs, lhs.Y / rhs, lhs.Z / rhs);
  public static Vector3i operator<<(Vector3i lhs, int rhs) => new Vector3i(lhs.X << rhs, lhs.Y << rhs, lhs.Z << rhs);
  public static Vector3i operator>>(Vector3i lhs, int rhs) => new Vector3i(lhs.X >> rhs, lhs.Y >> rhs, lhs.Z >> rhs);

  #endregion
  #region Addition / Subtraction

  public static Vector3i operator+(Vector3i lhs, Vector3i rhs) => new Vector3i(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z);
  public static Vector3i operator-(Vector3i lhs, Vector3i rhs) => new Vector3i(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z);
  public static Vector3i operator*(Vector3i lhs, Vector3i rhs) => new Vector3i(lhs.X * rhs.X, lhs.Y * rhs.Y, lhs.Z * rhs.Z);
  public static Vector3i operator/(Vector3i lhs, Vector3i rhs) => new Vector3i(lhs.X / rhs.X, lhs.Y / rhs.Y, lhs.Z / rhs.Z);

  #endregion
}

/// <summary>
/// Node covering the half-open box [Min, Max) of side 2^Level in its root's local voxel
/// coordinates; a node has either no children and a non-negative Value, or eight children and Value
/// -1.
/// </summary>
public class Octree {
  /// <summary>
  /// Null on a leaf; otherwise indexed by octant bits, bit 0 for the upper x half, bit 1 for upper
  /// y, bit 2 for upper z.
  /// </summary>
  private Octree[] _children;
  /// <summary>
  /// Per Face: whether every voxel on that side is non-air and not transparent; neighbours read it
  /// in GenerateMesh to cull quads.
  /// </summary>
  private readonly bool[] _solidFaces;
  /// <summary>
  /// Per Face: the value shared by every voxel on that side, or -1 when they differ.
  /// </summary>
  private readonly int[] _faceValues;
  /// <summary>
  /// Per Face: the node one step outside that face at this level or a coarser leaf, or null beyond
  /// the sandbox grid.
  /// </summary>
  private readonly Octree[] _adjacent;

  private readonly Sandbox _sandbox;
  private readonly Vector3i _worldPos; // Position in the sandbox

  public readonly Octree Parent;
  public readonly Vector3i Min, Max;
  public readonly int Level;

  #region Protected constructors

  private Octree(int level, Vector3i min, Vector3i max, int value) {
    Level = level;
    Min = min;
    Max = max;
    Value = value;

    var solid = IsValueSolid(value);
    _solidFaces = new[]{ solid, solid, solid, solid, solid, solid };
    _faceValues = new[]{ value, value, value, value, value, value };
    _adjacent = new Octree[6];
  }

  #endregion
  #region Public constructors

  /// <summary>
  /// Root node covering [0, 2^level) per axis, so level 3 holds 8 voxels per side; worldPos is its
  /// cell in the sandbox grid. Only roots get a sandbox, which FindUp needs at the top of the tree.
  /// </summary>
  public Octree(Sandbox sandbox, Vector3i worldPos, int level, int value) : this(level, Vector3i.Zero, Vector3i.One << level, value) {
    TestValue(value);
    _sandbox = sandbox;
    _worldPos = worldPos;
  }

  #endregion
  #region Subtree constructor

  private Octree(Octree parent, Vector3i min, Vector3i max, int value) : this(parent.Level - 1, min, max, value) {
    Parent = parent;
  }

  #endregion

  #region (Internal) Static helpers

  internal static readonly Vector3[] _sFaceNormals = { new Vector3(-1,  0,  0), new Vector3( 1,  0,  0), new Vector3( 0, -1,  0), new Vector3( 0,  1,  0), new Vector3( 0,  0, -1), new Vector3( 0,  0,  1), };

  public static Face Opposite(Face face) {
    switch (face) {
      case Face.XMin: return Face.XMax;
      case Face.XMax: return Face.XMin;
      case Face.YMin: return Face.YMax;
      case Face.YMax: return Face.YMin;
      case Face.ZMin: return Face.ZMax;
      case Face.ZMax: return Face.ZMin;
      default: throw new ArgumentException();
    }
  }

  /// <summary>
  /// Zero is air; a positive value is solid only if its Block is not transparent.
  /// </summary>
  private static bool IsValueSolid(int value) => value > 0 && !Block.Get(value).Transparent;

  private static void TestValue(int value) {
    if (value < 0) throw new ArgumentException("Value must be greater than or equal to zero", "value");
  }

  #endregion
  #region Properties

  /// <summary>
  /// The value of a leaf node, or -1 for a node with children
  /// </summary>
  public int Value { get; private set; }

  public bool HasChildren => _children != null;

  /// <summary>
  /// Whether a face is fully solid
  /// </summary>
  public bool IsFaceSolid(Face face) => _solidFaces[(int) face];
  public int FaceValue(Face face) => _faceValues[(int) face];
  
  #endregion
  #region Octree data & functions

  /// <summary>
  /// Splits a leaf into eight children that inherit its value, so every voxel reads the same until
  /// a child changes.
  /// </summary>
  public void Subdivide() {
    if (_children != null) return; // Already subdivided
    if (Level <= 0) throw new InvalidOperationException();

    // The array is assigned before any child looks for neighbours, so lookups that come back
    // through this node already descend into the new children, and linking waits until all eight
    // siblings exist.
    _children = new Octree[8];
    var size = (Max - Min)/2;
    var mid = Min + size;
    for (var i = 0; i < 8; ++i) {
      // Example: Level 3 with Min 0 gives size 4, and child 5 (x and z bits set) spans (4, 0, 4)
      // to (8, 4, 8).
      var child = new Vector3i(
        (i & 1) == 0 ? Min.X : mid.X,
        (i & 2) == 0 ? Min.Y : mid.Y,
        (i & 4) == 0 ? Min.Z : mid.Z);
      _children[i] = new Octree(this, child, child + size, Value);
    }
    for (var i = 0; i < 8; ++i) {
      _children[i].FindAdjacent();
    }

    // TestValue rejects negatives, so value == Value in SetInternal can then only hold on a leaf.
    Value = -1;
  }
  
  #endregion
  #region Containment / finding

  public bool Contains(Vector3i pos) => pos.X >= Min.X && pos.Y >= Min.Y && pos.Z >= Min.Z && pos.X < Max.X && pos.Y < Max.Y && pos.Z < Max.Z;

  /// <summary>
  /// Climbs until an ancestor contains pos, then descends; at the root, pos is shifted into sandbox
  /// voxel coordinates by adding worldPos &lt;&lt; Level so a neighbouring root can answer.
  /// </summary>
  private Octree FindUp(Vector3i pos, int minLevel) {
    if (Contains(pos)) return FindDown(pos, minLevel);
    if (Parent != null) return Parent.FindUp(pos, minLevel);
    return _sandbox.FindRelative(pos + (_worldPos << Level), minLevel);
  }

  /// <summary>
  /// Returns the node at minLevel holding pos, or a coarser leaf if the tree stops sooner. With
  /// Level 3 and Min 0, pos (5, 2, 7) &gt;&gt; 2 is (1, 0, 1), giving child 5.
  /// </summary>
  public Octree FindDown(Vector3i pos, int minLevel) {
    if (Level < minLevel) throw new Exception();
    if (Level == minLevel || !HasChildren) return this;
    var index = new Vector3i(1, 2, 4).Dot((pos - Min) >> (Level - 1));
    return _children[index].FindDown(pos, minLevel);
  }
  
  #endregion
  #region Adjacency

  // (For "find" functions) An adjacent octree can never be deeper than this octree

  private Octree FindAdjacent(Face face, bool recurse) {
    // The four children on this face re-link first, so at every depth the links point at whatever
    // now sits across the face.
    if (recurse && HasChildren) {
      int a, b, c, d;
      GetChildIndices(face, out a, out b, out c, out d);
      _children[a].FindAdjacent(face, true);
      _children[b].FindAdjacent(face, true);
      _children[c].FindAdjacent(face, true);
      _children[d].FindAdjacent(face, true);
    }

    switch (face) {
      // The probe is one voxel past the face: Min minus one on the low side, Min + 2^Level, which
      // is Max, on the high side.
      case Face.XMin: return _adjacent[(int) face] = FindUp(Min - Vector3i.UnitX, Level);
      case Face.XMax: return _adjacent[(int) face] = FindUp(Min + (Vector3i.UnitX << Level), Level);
      case Face.YMin: return _adjacent[(int) face] = FindUp(Min - Vector3i.UnitY, Level);
      case Face.YMax: return _adjacent[(int) face] = FindUp(Min + (Vector3i.UnitY << Level), Level);
      case Face.ZMin: return _adjacent[(int) face] = FindUp(Min - Vector3i.UnitZ, Level);
      case Face.ZMax: return _adjacent[(int) face] = FindUp(Min + (Vector3i.UnitZ << Level), Level);
      default: return null;
    }
  }

  /// <summary>
  /// Links all six faces, then has each neighbour re-link its opposite face so links in both
  /// directions match the new structure.
  /// </summary>
  private void FindAdjacent() {
    for (var i = 0; i < 6; ++i) {
      var face = (Face) i;
      var adj = FindAdjacent(face, false);
      if (adj != null) adj.FindAdjacent(Opposite(face), true);
    }
  }

  #endregion
  #region Merging / splitting

  public void Recombine(int value) {
    TestValue(value);
    RecombineInternal(value);
  }

  /// <summary>
  /// Leaves the face caches as they were; SetInternal follows each call with UpdateFaceCache.
  /// </summary>
  private void RecombineInternal(int value) {
    _children = null;
    Value = value;
    FindAdjacent();
  }
  
  #endregion
  #region Setting / getting

  /// <summary>
  /// Get the value of the voxel at <paramref name="pos"/> in the local coordinates of the root node.
  /// </summary>
  public int Get(Vector3i pos) => HasChildren ? _children[new Vector3i(1, 2, 4).Dot((pos - Min) >> (Level - 1))].Get(pos) : Value;

  /// <summary>
  /// Set the voxel at <paramref name="pos"/> to <paramref name="value"/>. The provided position is in the local coordinates of the root node.
  /// </summary>
  /// <returns> Whether the node was modified (set to a new value).</returns>
  public bool Set(Vector3i pos, int value) {
    TestValue(value);
    bool changed;
    SetInternal(pos, pos + Vector3i.One, value, out changed);
    return changed;
  }

  public bool Set(Vector3i min, Vector3i max, int value) {
    TestValue(value);
    // A box that misses [Min, Max) entirely returns false untouched; partial overlap is clipped in
    // SetInternal.
    if (min.X >= Max.X || min.Y >= Max.Y || min.Z >= Max.Z || max.X <= Min.X || max.Y <= Min.Y || max.Z <= Min.Z)
      return false;
    bool changed;
    SetInternal(min, max, value, out changed);
    return changed;
  }

  /// <summary>
  /// Gets the four children that should be solid if the given face is solid.
  /// </summary>
  private void GetChildIndices(Face face, out int a, out int b, out int c, out int d) {
    // Low faces take the four octants with that axis bit clear, high faces the four with it set.
    switch (face) {
      case Face.XMin:
        a = (int) (Octant.XMinYMinZMin); // 0
        b = (int) (Octant.XMinYMaxZMin); // 2
        c = (int) (Octant.XMinYMinZMax); // 4
        d = (int) (Octant.XMinYMaxZMax); // 6
        break;
      case Face.XMax:
        a = (int) (Octant.XMaxYMinZMin); // 1
        b = (int) (Octant.XMaxYMaxZMin); // 3
        c = (int) (Octant.XMaxYMinZMax); // 5
        d = (int) (Octant.XMaxYMaxZMax); // 7
        break;
      case Face.YMin:
        a = (int) (Octant.XMinYMinZMin); // 0
        b = (int) (Octant.XMaxYMinZMin); // 1
        c = (int) (Octant.XMinYMinZMax); // 4
        d = (int) (Octant.XMaxYMinZMax); // 5
        break;
      case Face.YMax:
        a = (int) (Octant.XMinYMaxZMin); // 2
        b = (int) (Octant.XMaxYMaxZMin); // 3
        c = (int) (Octant.XMinYMaxZMax); // 6
        d = (int) (Octant.XMaxYMaxZMax); // 7
        break;
      case Face.ZMin:
        a = (int) (Octant.XMinYMinZMin); // 0
        b = (int) (Octant.XMaxYMinZMin); // 1
        c = (int) (Octant.XMinYMaxZMin); // 2
        d = (int) (Octant.XMaxYMaxZMin); // 3
        break;
      case Face.ZMax:
        a = (int) (Octant.XMinYMinZMax); // 4
        b = (int) (Octant.XMaxYMinZMax); // 5
        c = (int) (Octant.XMinYMaxZMax); // 6
        d = (int) (Octant.XMaxYMaxZMax); // 7
        break;
      default:
        throw new ArgumentException();
    }
  }

  // Find the solidness of a face
  private void UpdateFaceCache(Face face) {
    int a, b, c, d;
    GetChildIndices(face, out a, out b, out c, out d);
    // Solid only if all four child faces are solid; keeps a value only if all four agree,
    // otherwise -1.
    _solidFaces[(int) face] = _children[a].IsFaceSolid(face) && _children[b].IsFaceSolid(face) && _children[c].IsFaceSolid(face) && _children[d].IsFaceSolid(face);
    var fv = _children[a].FaceValue(face);
    _faceValues[(int) face] = _children[b].FaceValue(face) == fv && _children[c].FaceValue(face) == fv && _children[d].FaceValue(face) == fv ? fv : -1;
  }

  // Attempt to avoid recalculating the solidness of a face if possible (prevent cascading solidness revalidation)
  private void UpdateFaceCache(Face face, bool solid, int value) {
    if (_solidFaces[(int) face] == solid && _faceValues[(int) face] == value) return;
    // A leaf takes the values directly; both checks below then compare equal, so _children is
    // never read for a leaf.
    if (!HasChildren) {
      _solidFaces[(int) face] = solid;
      _faceValues[(int) face] = value;
    }

    int a, b, c, d;
    GetChildIndices(face, out a, out b, out c, out d);
    // Only a change of solidness needs the children: becoming non-solid is false at once, becoming
    // solid needs all four children solid.
    if (_solidFaces[(int) face] != solid) _solidFaces[(int) face] = solid && _children[a].IsFaceSolid(face) && _children[b].IsFaceSolid(face) && _children[c].IsFaceSolid(face) && _children[d].IsFaceSolid(face);
    if (_faceValues[(int) face] != value) _faceValues[(int) face] = _children[a].FaceValue(face) == value && _children[b].FaceValue(face) == value && _children[c].FaceValue(face) == value && _children[d].FaceValue(face) == value ? value : -1;
  }

  /// <summary>
  /// Refreshes only faces the edited box reaches or passes; the others cannot have changed.
  /// </summary>
  private void UpdateFaceCache(Vector3i min, Vector3i max, bool solid, int value) {
    if (min.X <= Min.X) UpdateFaceCache(Face.XMin, solid, value);
    if (max.X >= Max.X) UpdateFaceCache(Face.XMax, solid, value);
    if (min.Y <= Min.Y) UpdateFaceCache(Face.YMin, solid, value);
    if (max.Y >= Max.Y) UpdateFaceCache(Face.YMax, solid, value);
    if (min.Z <= Min.Z) UpdateFaceCache(Face.ZMin, solid, value);
    if (max.Z >= Max.Z) UpdateFaceCache(Face.ZMax, solid, value);
  }

  private void UpdateFaceCache() {
    if (!HasChildren) return;
    UpdateFaceCache(Face.XMin);
    UpdateFaceCache(Face.XMax);
    UpdateFaceCache(Face.YMin);
    UpdateFaceCache(Face.YMax);
    UpdateFaceCache(Face.ZMin);
    UpdateFaceCache(Face.ZMax);
  }

  /// <summary>
  /// Writes value over [min, max) clipped to this node and sets changed if any voxel changed.
  /// Returns whether the node is now wholly value, letting the parent merge its children.
  /// </summary>
  private bool SetInternal(Vector3i min, Vector3i max, int value, out bool changed) {
    changed = false;
    if (value == Value) return true;
    var solid = IsValueSolid(value);

    // A voxel-sized node, or one the box fully covers, becomes a single leaf of value.
    if (Level == 0 || min.X <= Min.X && min.Y <= Min.Y && min.Z <= Min.Z && max.X >= Max.X && max.Y >= Max.Y && max.Z >= Max.Z) {
      changed = true;
      if (HasChildren) {
        RecombineInternal(value);
        UpdateFaceCache(min, max, solid, value);
        return true;
      }
      for (var i = 0; i < 6; ++i) {
        _solidFaces[i] = solid;
        _faceValues[i] = value;
      }
      Value = value;
      return true;
    }

    // Partial cover: a leaf splits first, and its children keep the old value outside the box.
    if (!HasChildren) Subdivide();

    var mid = (Min + Max)/2;
    var recombinable = true;
    for (var i = 0; i < 8; ++i) {
      var o = (Octant) i;
      var xMax = (o & Octant.XMax) == Octant.XMax;
      var yMax = (o & Octant.YMax) == Octant.YMax;
      var zMax = (o & Octant.ZMax) == Octant.ZMax;

      // Skips children wholly outside the box on some axis: with mid.X 4 and box x in [5, 6), the
      // lower-x children are skipped and the upper ones recurse.
      if ((!xMax && mid.X <= min.X) || (xMax && mid.X >= max.X) ||
          (!yMax && mid.Y <= min.Y) || (yMax && mid.Y >= max.Y) ||
          (!zMax && mid.Z <= min.Z) || (zMax && mid.Z >= max.Z)) {
        // A skipped child blocks merging unless it is already a leaf holding value.
        recombinable &= _children[i].Value == value;
        continue;
      }

      bool childChanged;
      recombinable &= _children[i].SetInternal(min, max, value, out childChanged);
      changed |= childChanged;
    }

    if (recombinable) RecombineInternal(value);
    UpdateFaceCache(min, max, solid, value);
    return recombinable;
  }

  #endregion
  #region Mesh generation

  /// <summary>
  /// Sandbox.Raycast result: world-space hit point and face normal, distance along the ray, and the
  /// voxel hit in sandbox coordinates.
  /// </summary>
  public struct RaycastHit {

    public readonly Vector3 Position;
    public readonly Vector3 Normal;
    public readonly float Distance;
    public readonly Vector3i HitBlock;

    public RaycastHit(Vector3 position, Vector3 normal, float dist, Vector3i hitBlock) {
      Position = position;
      Normal = normal;
      Distance = dist;
      HitBlock = hitBlock;
    }
  }

  public enum Face { XMin, XMax, YMin, YMax, ZMin, ZMax }

  [Flags]
  public enum Octant {
    /// <summary>
    /// Each Min member is 0 and each Max member is its axis bit, so the combined members equal
    /// Subdivide's child indices.
    /// </summary>
    XMin = 0b000 & 0b001,
    XMax = 0b001 & 0b001,
    YMin = 0b000 & 0b010,
    YMax = 0b010 & 0b010,
    ZMin = 0b000 & 0b100,
    ZMax = 0b100 & 0b100,

    XMinYMinZMin = XMin | YMin | ZMin, XMaxYMinZMin = XMax | YMin | ZMin,
    XMinYMaxZMin = XMin | YMax | ZMin, XMaxYMaxZMin = XMax | YMax | ZMin,
    XMinYMinZMax = XMin | YMin | ZMax, XMaxYMinZMax = XMax | YMin | ZMax,
    XMinYMaxZMax = XMin | YMax | ZMax, XMaxYMaxZMax = XMax | YMax | ZMax
  }

  /// <summary>
  /// Bit i of faceMask means Face i is still to be drawn. A face with a positive cached value
  /// becomes one quad over the whole node unless the neighbour's opposite face is fully solid;
  /// either way its bit is cleared so no descendant draws it again, while mixed or air faces stay
  /// set for the children.
  /// </summary>
  public void GenerateMesh(MeshGenerator meshGen, int faceMask = 0x3F) {
    for (var i = 0; i < 6; ++i) {
      var value = _faceValues[i];
      if ((faceMask & (1 << i)) == 0 || value < 1) continue;

      faceMask &= 0x3F ^ (1 << i);
      var adj = _adjacent[i];
      if (adj != null && adj.IsFaceSolid(Opposite((Face) i))) continue;

      meshGen.AddQuad(Min, Max, (Face) i, Block.Get(value).GetFaceIndex((Face) i));
    }

    if (!HasChildren) return;

    // Each child also gets the three faces it shares with siblings: child 0 adds bits 1, 3 and 5,
    // child 7 adds bits 0, 2 and 4.
    for (var i = 0; i < 8; ++i) {
      _children[i].GenerateMesh(meshGen,
        faceMask |
        (1 << ((i & 1) == 0 ? 1 : 0)) |
        (1 << ((i & 2) == 0 ? 3 : 2)) |
        (1 << ((i & 4) == 0 ? 5 : 4)));
    }
  }

  #endregion
  #region Save/Load

  /// <summary>
  /// Preorder: a bool HasChildren, then a leaf's Int32 value or the eight children in index order.
  /// </summary>
  public void Save(BinaryWriter writer) {
    writer.Write(HasChildren);
    if (!HasChildren) {
      writer.Write(Value);
      return;
    }
    for (var i = 0; i < 8; ++i) _children[i].Save(writer);
  }

  public void Load(BinaryReader reader) {
    if (!reader.ReadBoolean()) {
      // SetInternal over the whole node drops any children and sets value and face caches in one
      // step.
      SetInternal(Min, Max, reader.ReadInt32(), out _);
      return;
    }

    // Subdivide does nothing if children exist; the face caches are rebuilt from the children once
    // all eight are loaded.
    Subdivide();
    for (var i = 0; i < 8; ++i) _children[i].Load(reader);
    UpdateFaceCache();
  }
  #endregion
}
