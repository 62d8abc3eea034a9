using System.IO;
using System.Linq;
using LibNoise.Unity;
using LibNoise.Unity.Generator;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the jobs rest on: octree storage, meshing, ray casting, the grenade's flight, the
/// atlas and the noise.
/// </summary>
public class RuleTests : SceneTest
{
    [Fact]
    public void OctreeKeepsFaceSolidityAndValuesAndRoundTrips()
    {
        Sandbox = Scene.Build(SavePath);
        var tree = new Octree(Sandbox, new Vector3i(-10, -10, -10), 3, 0);
        tree.Set(Vector3i.Zero, new Vector3i(1, 8, 8), Stone);
        Assert.True(tree.IsFaceSolid(Octree.Face.XMin));
        Assert.Equal(Stone, tree.FaceValue(Octree.Face.XMin));
        Assert.False(tree.IsFaceSolid(Octree.Face.XMax));
        Assert.Equal(0, tree.FaceValue(Octree.Face.XMax));
        Assert.Equal(-1, tree.FaceValue(Octree.Face.YMin));

        tree.Set(new Vector3i(0, 5, 6), Block.Get("leaves").Index);
        Assert.False(tree.IsFaceSolid(Octree.Face.XMin));
        Assert.Equal(-1, tree.FaceValue(Octree.Face.XMin));

        var stream = new MemoryStream();
        tree.Save(new BinaryWriter(stream));
        stream.Position = 0;
        var loaded = new Octree(Sandbox, new Vector3i(-20, -20, -20), 3, 0);
        loaded.Load(new BinaryReader(stream));
        Assert.All(Enumerable.Range(0, 512), i => Assert.Equal(tree.Get(new Vector3i(i % 8, i / 8 % 8, i / 64)), loaded.Get(new Vector3i(i % 8, i / 8 % 8, i / 64))));
        Assert.False(loaded.IsFaceSolid(Octree.Face.XMin));
        Assert.True(loaded.IsFaceSolid(Octree.Face.ZMin) == tree.IsFaceSolid(Octree.Face.ZMin));
    }

    [Fact]
    public void MeshesShareCornersAndLeaveOutHiddenFaces()
    {
        StartEmpty();
        Sandbox.PlaceBlock(new Vector3i(2, 2, 2), new Vector3i(3, 3, 3), Stone, true);
        Frames(1);
        var mesh = Root(0, 0, 0).GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(24, mesh.GetIndices(0).Length);
        Assert.Equal(24, mesh.GetIndices(0).Distinct().Count());

        Sandbox.PlaceBlock(new Vector3i(3, 2, 2), new Vector3i(4, 3, 3), Stone, true);
        Frames(1);
        Assert.Equal(10, Quads(Root(0, 0, 0)));
        Assert.Equal(6, mesh.normals.Count(n => n.y == 1));
        Assert.All(mesh.colors.Where((c, i) => mesh.normals[i].y == 1), c => Assert.Equal(1 / 255f, c.a, 5));

        var cube = Object.Instantiate(Sandbox.ExplosivePrefab).GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(24, cube.vertices.Length);
        Assert.Equal(new[] { 8, 9, 10 }, cube.colors.Select(c => (int)System.Math.Round(c.a * 255)).Distinct().OrderBy(v => v));
    }

    [Fact]
    public void RaycastReportsTheFirstBlockAndMissesAirAndTheWorldEdge()
    {
        StartEmpty();
        Sandbox.PlaceBlock(new Vector3i(10, 5, 10), new Vector3i(11, 6, 11), Stone, true);
        Sandbox.transform.position = new Vector3(1, 2, 3);
        Sandbox.transform.localScale = Vector3.one * 2;
        var origin = new Vector3(3.625f, 3.375f, 4.5f); // in front of the block's ZMin face, at z = 5.5

        Assert.True(Sandbox.Raycast(new Ray(origin, new Vector3(0, 0, 1)), 2, out var hit));
        Assert.Equal(new Vector3i(10, 5, 10), hit.HitBlock);
        Assert.Equal(1, hit.Distance, 4);
        Assert.Equal(5.5f, hit.Position.z, 4);
        Assert.Equal(3.625f, hit.Position.x, 4);
        Assert.Equal(-1, hit.Normal.z, 4);

        Assert.False(Sandbox.Raycast(new Ray(origin, new Vector3(0, 0, 1)), 0.9f, out _));
        Assert.False(Sandbox.Raycast(new Ray(origin, new Vector3(1, 0, 0)), 2, out _));
        Assert.False(Sandbox.Raycast(new Ray(origin, new Vector3(0, 0, -1)), 100, out _));

        // A ray that starts on the face belongs to the cell it moves into.
        Assert.False(Sandbox.Raycast(new Ray(hit.Position, new Vector3(0, 0, -1)), 1, out _));
        Assert.True(Sandbox.Raycast(new Ray(hit.Position, new Vector3(0, 0, 1)), 1, out var inside));
        Assert.Equal(0, inside.Distance, 4);
    }

    [Fact]
    public void GrenadeBouncesOffSlowHitsAndIsRemovedBelowTheWorld()
    {
        StartEmpty();
        Sandbox.PlaceBlock(Vector3i.Zero, new Vector3i(8, 1, 64), Stone, true);
        var falling = Object.Instantiate(Sandbox.ExplosivePrefab).GetComponent<Explosive>();
        var bouncing = Object.Instantiate(Sandbox.ExplosivePrefab).GetComponent<Explosive>();
        bouncing.transform.position = new Vector3(0.5f, 0.5f, 0.5f);
        falling.transform.position = new Vector3(2.5f, 0.5f, 0.5f);
        Frames(2);
        bouncing.Throw();
        falling.Throw();

        var lowest = 1f;
        for (var i = 0; i < 20; i++)
        {
            Frames(1);
            lowest = System.Math.Min(lowest, bouncing.transform.position.y);
        }
        Assert.Equal(0.125f, lowest, 3);
        Assert.True(bouncing.transform.position.y > lowest);
        Assert.Equal(Stone, BlockAt(4, 0, 4));

        Frames(10);
        Assert.Same(bouncing, Object.FindObjectOfType<Explosive>()); // the falling one is gone
    }

    [Fact]
    public void AtlasLayersStartAtTheTopLeftTile()
    {
        var texture = new Texture2D(32, 32);
        // Rows run from the bottom; each pixel carries its tile (read from the top left) and its row.
        texture.SetPixels(Enumerable.Range(0, 32 * 32).Select(i => new Color((1 - i / 512) * 2 + i % 32 / 16, i / 32 % 16, 0)).ToArray());
        var atlas = TextureAtlas.Generate(texture, 16, 16);
        var pixels = atlas.GetPixels();
        Assert.Equal(4, atlas.depth);
        Assert.All(Enumerable.Range(0, 4), t => Assert.All(pixels.Skip(t * 256).Take(256), p => Assert.Equal(t, p.r)));
        Assert.Equal(new float[] { 0, 5, 15 }, new[] { pixels[0].g, pixels[5 * 16].g, pixels[255].g });
    }

    [Fact]
    public void NoiseFieldFollowsItsSeed()
    {
        var a = new Perlin(0.5, 0.25, 0.25, 6, 7, QualityMode.High);
        var same = new Perlin(0.5, 0.25, 0.25, 6, 7, QualityMode.High);
        var other = new Perlin(0.5, 0.25, 0.25, 6, 8, QualityMode.High);
        var points = Enumerable.Range(0, 64).Select(i => (x: i * 0.37, z: i * 0.61)).ToArray();
        var values = points.Select(p => a.GetValue(p.x, 0.5, p.z)).ToArray();
        Assert.Equal(values, points.Select(p => same.GetValue(p.x, 0.5, p.z)));
        Assert.NotEqual(values, points.Select(p => other.GetValue(p.x, 0.5, p.z)));
        Assert.True(values.Distinct().Count() > 32);
        Assert.All(values, v => Assert.InRange(v, -1.5, 1.5));
    }
}
