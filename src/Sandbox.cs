/*
 * Holds a Width×Height×Depth grid of OctreeRoot objects, each 2^Level voxels per side, and offers
 * voxel edits, lookups and raycasts in sandbox voxel coordinates. Awake builds the grid, then
 * loads the save file or generates terrain. PlaceBlock queues edited roots, and roots across a
 * touched boundary, in _needsRebuilding; Update rebuilds them once per frame and also attaches or
 * removes Wand components on tracked controllers. The world is saved on destroy in the same root
 * order it is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Valve.VR;

using Random = System.Random;

public class Sandbox : MonoBehaviour {
  private OctreeRoot[] _octrees;
  /// <summary>
  /// A HashSet, so several edits in one frame rebuild each root once.
  /// </summary>
  private readonly HashSet<OctreeRoot> _needsRebuilding = new HashSet<OctreeRoot>();

  private Vector3i _dragStart, _lastDragPos;
  private bool _dragging;

  private float _lastTouchAngle;
  private bool _touching;

  private float _lastControllerScan;
  
  public Material Material;
  public Material ControllerMaterial;

  public int Width = 8;
  public int Height = 2;
  public int Depth = 8;
  public int Level = 3;
  public string SavePath = "world.dat";

  public GameObject ExplosivePrefab;
  public GameObject CrosshairPrefab;
  public GameObject BlockPreviewPrefab;

  public Transform TrackedDevicesParent;

  /// <summary>
  /// x varies fastest; any cell outside the grid gives -1, which callers skip.
  /// </summary>
  private int GetIndex(int x, int y, int z) {
    if (x < 0 || y < 0 || z < 0 || x >= Width || y >= Height || z >= Depth) return -1;
    return x + y * Width + z * Width * Height;
  }
  private int GetIndex(Vector3i pos) => GetIndex(pos.X, pos.Y, pos.Z);

  public MeshRenderer CreatePreview() {
    var prev = Instantiate(BlockPreviewPrefab).GetComponent<MeshRenderer>();
    prev.transform.SetParent(transform, false);
    prev.sharedMaterial.mainTexture = TextureAtlas.Tiles;
    return prev;
  }

  public Crosshair CreateCrosshair() => Instantiate(CrosshairPrefab).GetComponent<Crosshair>();

  private void Awake() {
    _octrees = new OctreeRoot[Width * Height * Depth];
    Material.mainTexture = TextureAtlas.Tiles;

    for (var x = 0; x < Width; ++x) {
      for (var y = 0; y < Height; ++y) {
        for (var z = 0; z < Depth; ++z) {
          var tree = new GameObject(string.Format("Root ({0}, {1}, {2})", x, y, z));
          tree.transform.SetParent(transform, false);
          tree.transform.localPosition = new Vector3(x, y, z);

          tree.AddComponent<MeshFilter>();
          tree.AddComponent<MeshRenderer>();
          tree.AddComponent<MeshCollider>();

          var root = _octrees[GetIndex(x, y, z)] = tree.AddComponent<OctreeRoot>();
          // Every root starts as one air leaf.
          var t = new Octree(this, new Vector3i(x, y, z), Level, 0);
          root.Initialize(t, Material);
        }
      }
    }

    if (File.Exists(SavePath)) {
      LoadWorld(SavePath);
    } else {
      GenerateWorld();
    }

    foreach (var tree in _octrees) _needsRebuilding.Add(tree);
  }

  private void LoadWorld(string path) {
    using (var stream = File.OpenRead(path)) {
      var reader = new BinaryReader(stream);
      // Roots are read in index order, the same order SaveWorld writes.
      for (var i = 0; i < _octrees.Length; ++i) {
        _octrees[i].Octree.Load(reader);
      }
    }
  }

  private void SaveWorld(string path) {
    using (var stream = File.OpenWrite(path)) {
      var writer = new BinaryWriter(stream);
      for (var i = 0; i < _octrees.Length; ++i) {
        _octrees[i].Octree.Save(writer);
      }
    }
  }

  private void OnDestroy() {
    SaveWorld(SavePath);
  }

  public void Regenerate() {
    // Clears each whole root to air before generating again.
    foreach (var tree in _octrees) tree.Octree.Set(Vector3i.Zero, Vector3i.One << Level, 0);
    GenerateWorld();
    foreach (var tree in _octrees) _needsRebuilding.Add(tree);
  }

  private void GenerateWorld() {
    var stone = Block.Get("stone").Index;
    var dirt = Block.Get("dirt").Index;
    var grass = Block.Get("grass").Index;
    var trunkIndex = Block.Get("trunk").Index;
    var leavesIndex = Block.Get("leaves").Index;

    var rand = new System.Random();
    var noise = new LibNoise.Unity.Generator.Perlin(0.5, 0.25, 0.25, 6, rand.Next(), LibNoise.Unity.QualityMode.High);
    var size = 1 << Level;
    var treePotentials = new List<Vector3i>();
    for (var x = 0; x < Width * size; ++x) {
      for (var z = 0; z < Depth * size; ++z) {
        // Dividing by size makes one root width span one noise unit.
        var h1 = noise.GetValue(x * 1.0 / size, 0.5, z * 1.0 / size);
        var h2 = noise.GetValue(x * 1.0 / size, 1.5, z * 1.0 / size);

        // Example with size 8, h1 0.5 and h2 -0.5: h 10, m 12, t 13, so stone fills y 0..9, dirt
        // 10..11, grass 12, and t is the first air block.
        var h = size + (int) Math.Round(h1 * 4);
        var m = h + 3 + (int) Math.Round(h2 * 2);
        var t = m + 1;

        PlaceBlock(new Vector3i(x, 0, z), new Vector3i(x + 1, h, z + 1), stone, false);
        PlaceBlock(new Vector3i(x, h, z), new Vector3i(x + 1, m, z + 1), dirt, false);
        PlaceBlock(new Vector3i(x, m, z), new Vector3i(x + 1, t, z + 1), grass, false);
        // A column becomes a tree candidate with probability noise/8, so none appear where that
        // noise is zero or negative.
        if (rand.NextDouble() <= noise.GetValue(x * 2.0 / size, 4, z * 2.0 / size) / 8) treePotentials.Add(new Vector3i(x, t, z));
      }
    }

    // Random.Next excludes its upper bound, so 16 to 63 trees are attempted until candidates run
    // out.
    var treeCount = rand.Next(16, 64);
    var trees = new List<Vector3i>();
    while (trees.Count < treeCount && treePotentials.Count > 0) {
      var i = rand.Next(treePotentials.Count);
      var pos = treePotentials[i];
      treePotentials.RemoveAt(i);

      // Rejects a candidate whose horizontal squared distance to a placed tree is at most 64, that
      // is within 8 blocks.
      if (trees.Any(x => (x - pos).X * (x - pos).X + (x - pos).Z * (x - pos).Z <= 64)) continue;

      PlaceTree(rand, pos, trunkIndex, leavesIndex);
      trees.Add(pos);
    }
  }

  /// <summary>
  /// pos &gt;&gt; Level floors, so at Level 3 voxel -1 maps to root -1 and returns null; the
  /// remainder goes to FindDown as root-local coordinates.
  /// </summary>
  public Octree FindRelative(Vector3i pos, int minLevel) {
    var worldPos = pos >> Level;
    var index = GetIndex(worldPos);
    if (index < 0 || index >= _octrees.Length) return null;
    return _octrees[index].Octree.FindDown(pos - (worldPos << Level), minLevel);
  }

  // Steps a ray through the block grid to the first block that is not air within maxDistance. A ray that
  // starts on a cell's face belongs to the cell it moves into.
  public bool Raycast(Ray ray, float maxDistance, out Octree.RaycastHit hit) {
    var size = 1 << Level;
    // In block coordinates the ray moves by dir for each world unit along it.
    var start = transform.InverseTransformPoint(ray.origin) * size;
    var dir = transform.InverseTransformPoint(ray.origin + ray.direction) * size - start;
    float[] o = { start.x, start.y, start.z }, d = { dir.x, dir.y, dir.z };
    var cell = new int[3];
    var next = new float[3];
    var step = new float[3];
    var face = 0;
    var entered = float.NegativeInfinity;
    for (var a = 0; a < 3; ++a) {
      var rounded = (float) Math.Round(o[a]);
      // Values within 1e-4 of a grid plane snap onto it so the on-boundary case below is caught.
      if (Math.Abs(o[a] - rounded) < 1e-4f) o[a] = rounded;
      cell[a] = (int) Math.Floor(o[a]) - (d[a] < 0 && o[a] == rounded ? 1 : 0);
      if (d[a] == 0) {
        next[a] = step[a] = float.PositiveInfinity;
        continue;
      }
      // step is the ray parameter per cell on this axis, next the parameter at the first boundary
      // ahead: o 2.25 and d 0.5 give cell 2, step 2, next 1.5.
      step[a] = Math.Abs(1 / d[a]);
      next[a] = ((d[a] > 0 ? cell[a] + 1 : cell[a]) - o[a]) / d[a];
      // The face the ray came in by is the one it crossed last, before the start.
      var last = ((d[a] > 0 ? cell[a] : cell[a] + 1) - o[a]) / d[a];
      if (last > entered) {
        entered = last;
        // Face 2a when moving up the axis, entering by the Min side, and 2a + 1 moving down,
        // matching _sFaceNormals so the normal faces back along the ray.
        face = 2 * a + (d[a] > 0 ? 0 : 1);
      }
    }

    var t = 0.0f;
    while (t <= maxDistance) {
      var pos = new Vector3i(cell[0], cell[1], cell[2]);
      // Cells outside the grid give null and the ray keeps stepping until maxDistance; any non-air
      // value stops it, transparent blocks included.
      var node = FindRelative(pos, 0);
      if (node != null && node.Value > 0) {
        hit = new Octree.RaycastHit(ray.origin + ray.direction * t, transform.rotation * Octree._sFaceNormals[face], t, pos);
        return true;
      }
      // Crosses the nearest boundary; on ties the later axis wins.
      var axis = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
      t = next[axis];
      next[axis] += step[axis];
      cell[axis] += d[axis] > 0 ? 1 : -1;
      face = 2 * axis + (d[axis] > 0 ? 0 : 1);
    }
    hit = new Octree.RaycastHit();
    return false;
  }

  /// <summary>
  /// Trunk height is 4 to 6. A 5×5 pair of leaf layers sits at trunkHeight - 1 and trunkHeight with
  /// a 3×3 cap above; the trunk goes last so it replaces leaves in its column, e.g. height 5 gives
  /// leaves at 4..6 and trunk at 0..4.
  /// </summary>
  private void PlaceTree(Random rand, Vector3i pos, int trunk, int leaves) {
    var trunkHeight = rand.Next(4, 7);
    PlaceBlock(pos + new Vector3i(-2, trunkHeight - 1, -2), pos + new Vector3i(3, trunkHeight + 1, 3), leaves, false);
    PlaceBlock(pos + new Vector3i(-1, trunkHeight + 1, -1), pos + new Vector3i(2, trunkHeight + 2, 2), leaves, false);

    PlaceBlock(pos, pos + Vector3i.One + Vector3i.UnitY*(trunkHeight - 1), trunk, false);
  }

  /// <summary>
  /// Queues the roots just across the low or high boundary along axis when the edited box reaches
  /// it, since their culled faces may now show or hide. axial1 and axial2 are the other two axes,
  /// spanning the affected root range; at Level 3, a box with min x 8 starts root 1, so root column
  /// x 0 is queued.
  /// </summary>
  private void UpdateAdjacentMeshes(Vector3i axis, Vector3i min, Vector3i max, Vector3i rootMin, Vector3i rootMax) {
    var minAxial = axis.Dot(min);
    var maxAxial = axis.Dot(max);
    var minAxialWorld = axis.Dot(rootMin);
    var maxAxialWorld = axis.Dot(rootMax);
    var maxAxialWorldCount = axis.Dot(new Vector3i(Width, Height, Depth));

    var axial1 = new Vector3i(axis.Y, axis.Z, axis.X);
    var axial2 = new Vector3i(axis.Z, axis.X, axis.Y);

    var min1 = axial1.Dot(rootMin);
    var max1 = axial1.Dot(rootMax);
    var min2 = axial2.Dot(rootMin);
    var max2 = axial2.Dot(rootMax);

    if (minAxialWorld > 0 && minAxial == minAxialWorld << Level) {
      for (var j1 = min1; j1 < max1; ++j1) {
        for (var j2 = min2; j2 < max2; ++j2) {
          var index = GetIndex(axis*(minAxialWorld - 1) + axial1*j1 + axial2*j2);
          if (index < 0) continue;
          _needsRebuilding.Add(_octrees[index]);
        }
      }
    }
    if (maxAxialWorld < maxAxialWorldCount && maxAxial == maxAxialWorld << Level) {
      for (var j1 = min1; j1 < max1; ++j1) {
        for (var j2 = min2; j2 < max2; ++j2) {
          var index = GetIndex(axis*maxAxialWorld + axial1*j1 + axial2*j2);
          if (index < 0) continue;
          _needsRebuilding.Add(_octrees[index]);
        }
      }
    }
  }

  /// <summary>
  /// min and max form a half-open voxel box in sandbox coordinates. rootMax includes the root of
  /// the last voxel: at Level 3, x from 6 to 10 covers roots 0 and 1. Each root gets the box
  /// shifted into its own coordinates and clips it.
  /// </summary>
  public bool PlaceBlock(Vector3i min, Vector3i max, int value, bool rebuildMesh) {
    var rootMin = min >> Level;
    var rootMax = ((max - Vector3i.One) >> Level) + Vector3i.One;

    var modified = false;
    for (var x = rootMin.X; x < rootMax.X; ++x) {
      for (var y = rootMin.Y; y < rootMax.Y; ++y) {
        for (var z = rootMin.Z; z < rootMax.Z; ++z) {
          var index = GetIndex(x, y, z);
          if (index < 0) continue;

          var offset = new Vector3i(x, y, z) << Level;
          modified |= _octrees[index].Octree.Set(min - offset, max - offset, value);
          if (rebuildMesh) _needsRebuilding.Add(_octrees[index]);
        }
      }
    }
    // Generation passes false and queues every root itself afterwards.
    if (!rebuildMesh) return modified;

    UpdateAdjacentMeshes(Vector3i.UnitX, min, max, rootMin, rootMax);
    UpdateAdjacentMeshes(Vector3i.UnitY, min, max, rootMin, rootMax);
    UpdateAdjacentMeshes(Vector3i.UnitZ, min, max, rootMin, rootMax);
    return modified;
  }
  
  /// <summary>
  /// Adds a Wand to each valid controller that lacks one and removes it from tracked objects that
  /// are not controllers.
  /// </summary>
  private void ScanForControllers() {
    _lastControllerScan = Time.time;

    var trackers = TrackedDevicesParent.GetComponentsInChildren<SteamVR_TrackedObject>();
    foreach (var tracker in trackers) {
      var controller = tracker.GetComponent<Wand>();
      var isController = tracker.isValid &&
        SteamVR_Controller.Input((int) tracker.index) is var device && device != null && device.valid &&
        SteamVR.instance.hmd.GetTrackedDeviceClass(device.index) == Valve.VR.TrackedDeviceClass.Controller;

      if (!isController) {
        if (controller != null) Destroy(controller);
        continue;
      }

      if (controller != null) continue;

      tracker.gameObject.AddComponent<Wand>();
    }
  }

  private void Update() {
    if (Time.time - _lastControllerScan > 1) ScanForControllers();

    if (Input.GetKeyDown(KeyCode.Space)) {
      Regenerate();
    }

    // Rebuilding here rather than in PlaceBlock turns many edits into one rebuild per root per
    // frame.
    if (_needsRebuilding.Count == 0) return;
    foreach (var root in _needsRebuilding) {
      root.UpdateMesh();
    }
    _needsRebuilding.Clear();
  }
}
