/*
 * Unity component that owns one root Octree and renders it through the MeshFilter. Initialize must
 * run before UpdateMesh, which clears the generator, walks the tree and creates the Mesh on first
 * use, reusing it on later rebuilds.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class OctreeRoot : MonoBehaviour {
  public Octree Octree { get; private set; }
  private MeshGenerator _meshGenerator;
  private Mesh _mesh;
  private MeshFilter _meshFilter;

  public void Initialize(Octree octree, Material material) {
    Octree = octree;
    _meshFilter = GetComponent<MeshFilter>();
    _meshGenerator = new MeshGenerator(1.0f/(1 << Octree.Level));
    GetComponent<MeshRenderer>().sharedMaterial = material;
  }

  public void UpdateMesh() {
    var size = 1 << Octree.Level;

    _meshGenerator.Clear();
    Octree.GenerateMesh(_meshGenerator);
    if (_mesh == null) {
      var s = Vector3.one * size;
      _mesh = new Mesh() { bounds = new Bounds(s * 0.5f, s) };
      _meshFilter.mesh = _mesh;
    }
    _meshGenerator.UpdateMesh(_mesh);
  }
}
