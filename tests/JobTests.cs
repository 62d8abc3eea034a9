using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Valve.VR;
using Xunit;

/// <summary>
/// One test for each job that the sandbox offers, run from the start's scene.
/// </summary>
public class JobTests : SceneTest
{
    [Fact]
    public void StartBuildsEveryRootAndItsMesh()
    {
        Sandbox = Scene.Build(SavePath);
        var roots = Sandbox.GetComponentsInChildren<OctreeRoot>();
        Assert.Equal(8 * 2 * 8, roots.Length);
        Assert.Same(TextureAtlas.Tiles, Sandbox.Material.mainTexture);
        Assert.All(roots, r => Assert.Same(Sandbox.Material, r.GetComponent<MeshRenderer>().sharedMaterial));
        Assert.All(roots, r => Assert.NotNull(r.GetComponent<MeshCollider>()));

        Frames(1);
        Assert.All(roots, r => Assert.True(Quads(r) > 0));
    }

    [Fact]
    public void GeneratedWorldIsLayeredWithTrees()
    {
        Sandbox = Scene.Build(SavePath);
        int stone = Stone, dirt = Block.Get("dirt").Index, grass = Block.Get("grass").Index;
        int trunk = Block.Get("trunk").Index, leaves = Block.Get("leaves").Index;
        var heights = new System.Collections.Generic.HashSet<int>();
        var trees = new System.Collections.Generic.List<Vector3i>();
        var grassTops = 0;
        for (var x = 0; x < 64; x++)
            for (var z = 0; z < 64; z++)
            {
                var column = Enumerable.Range(0, 16).Select(y => BlockAt(x, y, z)).ToArray();
                var ground = column.TakeWhile(b => b == stone || b == dirt || b == grass).ToArray();
                var stones = ground.TakeWhile(b => b == stone).Count();
                heights.Add(stones);
                Assert.True(stones > 0);
                Assert.True(ground.Skip(stones).SkipWhile(b => b == dirt).Count() <= 1); // one grass layer
                if (ground.Length < 16 && ground[^1] == grass && ground[^2] == dirt) grassTops++;
                Assert.DoesNotContain(column.Skip(ground.Length), b => b == stone || b == dirt || b == grass);
                var trunkHeight = column.Count(b => b == trunk);
                if (trunkHeight == 0 || column[ground.Length] != trunk) continue;
                Assert.InRange(trunkHeight, 1, 6);
                trees.Add(new Vector3i(x, 0, z));
            }
        Assert.True(heights.Count > 2);
        Assert.True(grassTops > 64 * 64 / 2);
        Assert.InRange(trees.Count, 1, 64);
        Assert.All(trees, a => Assert.All(trees.Where(b => b != a), b => Assert.True((a - b).Dot(a - b) > 64)));
        Assert.Contains(Enumerable.Range(0, 64 * 16 * 64), i => BlockAt(i % 64, i / 64 % 16, i / 1024) == leaves);
    }

    [Fact]
    public void QuitSavesTheWorldAndTheNextStartLoadsIt()
    {
        Sandbox = Scene.Build(SavePath);
        Sandbox.PlaceBlock(new Vector3i(3, 15, 3), new Vector3i(4, 16, 4), Plank, true);
        Engine.Quit();
        var saved = File.ReadAllBytes(SavePath);

        Sandbox = Scene.Build(SavePath);
        Assert.Equal(Plank, BlockAt(3, 15, 3));
        Engine.Quit();
        Assert.Equal(saved, File.ReadAllBytes(SavePath));
    }

    [Fact]
    public void SpaceRegeneratesTheWorld()
    {
        Sandbox = Scene.Build(SavePath);
        Sandbox.PlaceBlock(Vector3i.Zero, new Vector3i(64, 16, 64), Plank, true);
        Frames(1);
        var mesh = Root(0, 0, 0).GetComponent<MeshFilter>().sharedMesh;
        Assert.All(mesh.colors, c => Assert.Equal(11, (int)System.Math.Round(c.a * 255)));

        Engine.PressKey(KeyCode.Space);
        Frames(1);
        Assert.DoesNotContain(Enumerable.Range(0, 64 * 64), i => BlockAt(i % 64, 15, i / 64) == Plank);
        Assert.Equal(Stone, BlockAt(0, 0, 0));
        Assert.Contains(mesh.colors, c => (int)System.Math.Round(c.a * 255) == 1);
    }

    [Fact]
    public void ControllersGetAWandEachSecondWhileTheyAreControllers()
    {
        Sandbox = Scene.Build(SavePath);
        var trackers = Sandbox.TrackedDevicesParent.GetComponentsInChildren<SteamVR_TrackedObject>();
        Frames(25);
        Assert.All(trackers, t => Assert.Null(t.GetComponent<Wand>()));

        Frames(7);
        Assert.Null(trackers[0].GetComponent<Wand>()); // the head-mounted display
        Assert.NotNull(trackers[1].GetComponent<Wand>());
        Assert.NotNull(trackers[2].GetComponent<Wand>());
        Assert.Same(trackers[1].transform, Object.FindObjectOfType<Crosshair>().LineStart);
        Assert.NotSame(Sandbox.ControllerMaterial, trackers[1].GetComponent<MeshRenderer>().sharedMaterial);

        SteamVR_Controller.Input(2).deviceClass = TrackedDeviceClass.Invalid;
        Frames(31);
        Assert.Null(trackers[2].GetComponent<Wand>());
        Assert.NotNull(trackers[1].GetComponent<Wand>());
    }

    [Fact]
    public void DrawModePlacesWhileTheTriggerIsHeldAndGripRemoves()
    {
        var controller = StartWithWands();
        var device = SteamVR_Controller.Input(1);
        Aim(controller, 10, 5, 10);
        device.trigger = 1;
        Frames(2);
        Aim(controller, 11, 5, 10);
        Frames(1);
        device.trigger = 0;
        Frames(1);
        Assert.Equal(Plank, BlockAt(10, 5, 10));
        Assert.Equal(Plank, BlockAt(11, 5, 10));
        Assert.Contains((ushort)1000, device.pulses);

        device.pressed.Add(EVRButtonId.k_EButton_Grip);
        Frames(2);
        Assert.Equal(0, BlockAt(11, 5, 10));
        Assert.Equal(Plank, BlockAt(10, 5, 10));
    }

    [Fact]
    public void BoxModeFillsTheBoxBetweenPressAndRelease()
    {
        var controller = StartWithWands();
        var device = SteamVR_Controller.Input(1);
        PressMenu(device, 1);
        Aim(controller, 10, 5, 10);
        device.trigger = 1;
        Frames(1);
        Aim(controller, 12, 6, 13);
        Frames(1);
        Assert.Equal(0, BlockAt(10, 5, 10));
        var preview = Preview();
        Assert.Equal((3 + 0.125f) / 8, preview.transform.localScale.x, 4);
        Assert.Equal((4 + 0.125f) / 8, preview.transform.localScale.z, 4);

        device.trigger = 0;
        Frames(1);
        Assert.Equal(3 * 2 * 4, Enumerable.Range(0, 10 * 10 * 10).Count(i => BlockAt(8 + i % 10, 3 + i / 10 % 10, 8 + i / 100) == Plank));
        Assert.Equal(Plank, BlockAt(12, 6, 13));
    }

    [Fact]
    public void RaycastModePaintsTheBlockAheadAndGripClearsTheRay()
    {
        var controller = StartWithWands();
        var device = SteamVR_Controller.Input(1);
        Sandbox.PlaceBlock(new Vector3i(10, 5, 14), new Vector3i(11, 6, 15), Stone, true);
        Sandbox.PlaceBlock(new Vector3i(10, 5, 20), new Vector3i(11, 6, 21), Stone, true);
        Sandbox.PlaceBlock(new Vector3i(10, 5, 30), new Vector3i(11, 6, 31), Stone, true); // beyond 2 units
        PressMenu(device, 2);
        Aim(controller, 10, 5, 10);
        device.trigger = 1;
        Frames(2);
        Assert.Equal(Plank, BlockAt(10, 5, 14));
        Assert.Equal(Stone, BlockAt(10, 5, 20));
        device.trigger = 0;
        Frames(1);

        device.pressed.Add(EVRButtonId.k_EButton_Grip);
        Frames(2);
        Assert.Equal(0, BlockAt(10, 5, 14));
        Assert.Equal(0, BlockAt(10, 5, 20));
        Assert.Equal(Stone, BlockAt(10, 5, 30));
    }

    [Fact]
    public void GrenadeIsThrownWithTheHandAndBlastsTheWallItHits()
    {
        var controller = StartWithWands();
        var device = SteamVR_Controller.Input(1);
        Sandbox.PlaceBlock(new Vector3i(0, 0, 20), new Vector3i(64, 16, 28), Stone, true);
        PressMenu(device, 3);
        Aim(controller, 10, 5, 8);
        device.trigger = 1;
        Frames(1);
        var grenade = Object.FindObjectOfType<Explosive>();
        Assert.Equal(controller.transform.position.z + 0.125f, grenade.transform.position.z, 4);
        device.pulses.Clear();
        for (var i = 0; i < 3; i++)
        {
            Thread.Sleep(60);
            controller.transform.position += new Vector3(0, 0, 0.3f);
            Frames(1);
        }
        Assert.Contains((ushort)500, device.pulses);

        device.trigger = 0;
        Frames(3);
        Assert.Equal(0, BlockAt(10, 5, 20));
        Assert.False(grenade.GetComponent<MeshRenderer>().enabled);
        Frames(8);
        Assert.True(grenade.GetComponent<ParticleSystem>().particleCount > 0);
        Assert.NotNull(Object.FindObjectOfType<Explosive>());
        Frames(61);
        Assert.Null(Object.FindObjectOfType<Explosive>());
    }

    [Fact]
    public void MenuCyclesModesAndSwipesStepTheBlock()
    {
        var controller = StartWithWands();
        var device = SteamVR_Controller.Input(1);
        var renderer = controller.GetComponent<MeshRenderer>();
        var preview = Preview();
        Assert.Equal(new Color(1, 1, 1, 0.25f), renderer.material.color);
        Assert.Equal(Block.Get("plank").GetFaceIndex(Octree.Face.YMax) / 256f, preview.material.GetFloat("_Value"));

        var colors = new[] { new Color(0, 1, 0, 0.25f), new Color(0, 0, 1, 0.25f), new Color(1, 0, 0, 0.25f), new Color(1, 1, 1, 0.25f) };
        foreach (var color in colors)
        {
            PressMenu(device, 1);
            Assert.Equal(color, renderer.material.color);
            Assert.Equal(!color.Equals(colors[2]), preview.enabled);
        }

        device.touched.Add(EVRButtonId.k_EButton_Axis0);
        device.touchpad = new Vector2(1, 0);
        Frames(1);
        device.touchpad = new Vector2(1, 0.5f); // under 45 degrees
        Frames(1);
        device.touchpad = new Vector2(0, 1);
        Frames(1);
        Assert.Equal(Block.Get("stone").GetFaceIndex(Octree.Face.YMax) / 256f, preview.material.GetFloat("_Value"));
        device.touchpad = new Vector2(1, 0);
        Frames(1);
        device.touchpad = new Vector2(0, -1);
        Frames(1);
        Assert.Equal(Block.Get("leaves").GetFaceIndex(Octree.Face.YMax) / 256f, preview.material.GetFloat("_Value"));

        device.pressed.Add(EVRButtonId.k_EButton_Grip);
        Frames(2);
        Assert.Equal(255 / 256f, preview.material.GetFloat("_Value"));
    }

    [Fact]
    public void CrosshairFacesTheCameraAndDrawsTheLineFromTheWand()
    {
        var controller = StartWithWands();
        var head = Sandbox.TrackedDevicesParent.GetComponentsInChildren<Camera>().Single();
        head.transform.position = new Vector3(4, 3, 0);
        var crosshair = Object.FindObjectOfType<Crosshair>();
        Assert.Same(controller.transform, crosshair.LineStart);
        Frames(1);
        var away = (crosshair.transform.position - head.transform.position).normalized;
        Assert.Equal(1, Vector3.Dot(crosshair.transform.forward, away), 4);
        Assert.True(crosshair.LineRenderer.enabled);
        Assert.Equal(controller.transform.position.x, crosshair.LineRenderer.GetPosition(0).x, 5);
        Assert.Equal(crosshair.transform.position.z, crosshair.LineRenderer.GetPosition(1).z, 5);

        crosshair.LineStart = null;
        Frames(1);
        Assert.False(crosshair.LineRenderer.enabled);
    }

    [Fact]
    public void EditAtARootBorderRebuildsTheNeighbourWithoutTheHiddenFace()
    {
        StartEmpty();
        Sandbox.PlaceBlock(new Vector3i(7, 4, 4), new Vector3i(8, 5, 5), Stone, true);
        Frames(1);
        Assert.Equal(6, Quads(Root(0, 0, 0)));

        Sandbox.PlaceBlock(new Vector3i(8, 4, 4), new Vector3i(9, 5, 5), Stone, true);
        Frames(1);
        Assert.Equal(5, Quads(Root(0, 0, 0)));
        Assert.Equal(5, Quads(Root(1, 0, 0)));
    }

    [Fact]
    public void BlockRegistryServesBlocksByIndexAndName()
    {
        var grass = Block.Get("grass");
        Assert.Same(grass, Block.Get(grass.Index));
        Assert.Equal("air", Block.Get(0).Name);
        Assert.True(Block.Get(0).Transparent);
        Assert.True(Block.Get("leaves").Transparent);
        Assert.False(Block.Get("stone").Transparent);
        Assert.NotEqual(grass.GetFaceIndex(Octree.Face.YMax), grass.GetFaceIndex(Octree.Face.XMin));
        Assert.Equal(Block.Get("stone").GetFaceIndex(Octree.Face.YMax), Block.Get("stone").GetFaceIndex(Octree.Face.ZMin));
        Assert.Null(Block.Get("obsidian"));
    }

    [Fact]
    public void AtlasesAreCutIntoLayers()
    {
        Assert.Equal((16, 16, 256), (TextureAtlas.Tiles.width, TextureAtlas.Tiles.height, TextureAtlas.Tiles.depth));
        Assert.Equal((8, 8, 64), (TextureAtlas.Particles.width, TextureAtlas.Particles.height, TextureAtlas.Particles.depth));
    }

    [Fact]
    public void OctreeSetsGetsAndMergesBack()
    {
        Sandbox = Scene.Build(SavePath);
        var tree = new Octree(Sandbox, new Vector3i(-10, -10, -10), 3, 0);
        Assert.True(tree.Set(new Vector3i(1, 2, 3), Stone));
        Assert.False(tree.Set(new Vector3i(1, 2, 3), Stone));
        Assert.Equal(Stone, tree.Get(new Vector3i(1, 2, 3)));
        Assert.Equal(0, tree.Get(new Vector3i(1, 2, 2)));
        Assert.Equal(0, tree.FindDown(new Vector3i(1, 2, 3), 0).Level);

        for (var i = 0; i < 8; i++) tree.Set(new Vector3i(i & 1, 2 + (i >> 1 & 1), 2 + (i >> 2)), Stone);
        var merged = tree.FindDown(new Vector3i(1, 2, 3), 0);
        Assert.Equal(1, merged.Level);
        Assert.False(merged.HasChildren);

        tree.Set(Vector3i.Zero, new Vector3i(8, 8, 8), Plank);
        Assert.False(tree.HasChildren);
        Assert.Equal(Plank, tree.Value);
    }
}
