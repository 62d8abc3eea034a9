/*
 * Tests each sandbox job end to end against the start's scene, with one test per behaviour. Each
 * test builds the scene through Scene.Build with its own save file. It drives time through Frames,
 * where each frame is one fixed step of 1/30 s. It fakes controller input by setting Device's
 * trigger, pressed, touched and touchpad fields. It then reads the world back through BlockAt,
 * Count and MeshOf. Controller tests start from StartWithWands, which runs 32 frames so the first
 * controller has its wand before input begins.
 */
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Valve.VR;
using Xunit;
using static Octree.Face;

// One test for each job that the sandbox offers, run from the start's scene, and the grenade's rules.
public class JobTests : SceneTest
{
    [Fact]
    public void StartBuildsEveryRootAndItsMesh()
    {
        Sandbox = Scene.Build(SavePath);
        var roots = Sandbox.GetComponentsInChildren<OctreeRoot>();
        // 128 roots match a 64 by 16 by 64 world (the extent BlockAt and Count walk) cut into
        // cubes 8 blocks a side: 8 * 2 * 8.
        Assert.Equal(8 * 2 * 8, roots.Length);
        Assert.Same(TextureAtlas.Tiles, Sandbox.Material.mainTexture);
        // Mesh components are checked only after one step, so this covers what the first frame
        // leaves on each root.
        Frames(1);
        Assert.All(roots, r => Assert.True(r.GetComponent<MeshCollider>() != null && r.GetComponent<MeshRenderer>().sharedMaterial == Sandbox.Material
            && r.GetComponent<MeshFilter>().sharedMesh.GetIndices(0).Length > 0));
    }

    [Fact]
    public void GeneratedWorldIsLayeredWithTrees()
    {
        Sandbox = Scene.Build(SavePath);
        // Each column bottom up, a letter a block: stone, dirt, grass, trunk, leaves, air.
        var columns = Enumerable.Range(0, 64 * 64).Select(i => string.Concat(Enumerable.Range(0, 16).Select(y => Block.Get(BlockAt(i % 64, y, i / 64)).Name[0]))).ToArray();
        // A valid column is at least one stone, optional dirt, at most one grass, then optionally
        // a trunk of 1 to 6 that ends in leaves or the top, then only air or leaves; for example
        // "sssdgttttla".
        Assert.All(columns, c => Assert.Matches("^s+d*g?(t{1,6}(l|$))?[al]*$", c));
        // Terrain must not be flat: more than two distinct heights for the top stone.
        Assert.True(columns.Select(c => c.LastIndexOf('s')).Distinct().Count() > 2);
        // More than half of the 4096 columns must have grass directly on dirt.
        Assert.True(columns.Count(c => c.Contains("dg")) > 64 * 64 / 2);
        var trees = Enumerable.Range(0, 64 * 64).Where(i => columns[i].Contains('t')).ToArray();
        Assert.InRange(trees.Length, 1, 64);
        // Squared column distance over 64 keeps trunks more than 8 columns apart; trunks at (0,0)
        // and (8,0) give exactly 64 and fail.
        Assert.All(trees, a => Assert.All(trees.Where(b => b != a), b => Assert.True(System.Math.Pow(a % 64 - b % 64, 2) + System.Math.Pow(a / 64 - b / 64, 2) > 64)));
    }

    [Fact]
    public void QuitSavesTheWorldAndTheNextStartLoadsIt()
    {
        Sandbox = Scene.Build(SavePath);
        // The end corner is exclusive, so this places the single block (3,15,3).
        Sandbox.PlaceBlock(new Vector3i(3, 15, 3), new Vector3i(4, 16, 4), Plank, true);
        Engine.Quit();
        var saved = File.ReadAllBytes(SavePath);

        Sandbox = Scene.Build(SavePath);
        Assert.Equal(Plank, BlockAt(3, 15, 3));
        Engine.Quit();
        // A second quit that writes the same bytes shows that loading and saving round-trip
        // without change.
        Assert.Equal(saved, File.ReadAllBytes(SavePath));
    }

    [Fact]
    public void SpaceRegeneratesTheWorld()
    {
        Sandbox = Scene.Build(SavePath);
        Sandbox.PlaceBlock(Vector3i.Zero, new Vector3i(64, 16, 64), Plank, true);
        Frames(1);
        var mesh = MeshOf(0, 0, 0);
        // With the whole world plank, every vertex alpha carries the same per-block value.
        Assert.All(mesh.colors, c => Assert.Equal(11 / 255f, c.a, 5));

        Engine.PressKey(KeyCode.Space);
        Frames(1);
        Assert.Equal(0, Count(Plank));
        Assert.Equal(Stone, BlockAt(0, 0, 0));
        // The mesh reference taken before the key press is checked again, so this passes only if
        // the root rebuilds that same Mesh object in place.
        Assert.Contains(mesh.colors, c => System.Math.Abs(c.a - 1 / 255f) < 1e-5);
    }

    [Fact]
    public void ControllersGetAWandEachSecondWhileTheyAreControllers()
    {
        Sandbox = Scene.Build(SavePath);
        var trackers = Sandbox.TrackedDevicesParent.GetComponentsInChildren<SteamVR_TrackedObject>();
        // 25 frames is under one second at 1/30 s, which is before any controller gets a wand;
        // after 32 frames, about 1.07 s, device 2 has one.
        Frames(25);
        Assert.Null(trackers[1].GetComponent<Wand>());
        Frames(7);
        Assert.Null(trackers[0].GetComponent<Wand>()); // the head-mounted display
        Assert.NotNull(trackers[2].GetComponent<Wand>());

        SteamVR_Controller.Input(2).deviceClass = TrackedDeviceClass.Invalid;
        // After device 2 stops being a controller, the next scan takes its wand away and gives one
        // to device 1.
        Frames(31);
        Assert.True(trackers[2].GetComponent<Wand>() == null && trackers[1].GetComponent<Wand>() != null);
    }

    [Fact]
    public void DrawModePlacesWhileTheTriggerIsHeldAndGripRemoves()
    {
        var controller = StartWithWands();
        // Held for two frames on one block and one frame on the next, the trigger places both, and
        // a 1000 pulse is sent to the hand.
        Aim(controller, 10, 5, 10);
        Device.trigger = 1;
        Frames(2);
        Aim(controller, 11, 5, 10);
        Frames(1);
        Device.trigger = 0;
        Frames(1);
        Assert.Equal(Plank, BlockAt(10, 5, 10));
        Assert.Equal(Plank, BlockAt(11, 5, 10));
        Assert.Contains((ushort)1000, Device.pulses);

        Device.pressed.Add(EVRButtonId.k_EButton_Grip);
        // Grip removes only the block the cursor is on, here the last one drawn.
        Frames(2);
        Assert.Equal(0, BlockAt(11, 5, 10));
        Assert.Equal(Plank, BlockAt(10, 5, 10));
    }

    [Fact]
    public void BoxModeFillsTheBoxBetweenPressAndRelease()
    {
        var controller = StartWithWands();
        // One menu press switches from draw to box mode.
        PressMenu(1);
        Aim(controller, 10, 5, 10);
        Device.trigger = 1;
        Frames(1);
        Aim(controller, 12, 6, 13);
        Frames(1);
        // Nothing is placed while the trigger is held; only the preview grows.
        Assert.Equal(0, BlockAt(10, 5, 10));
        // The box runs from z 10 to 13 inclusive, 4 blocks deep, plus a 0.125 block margin,
        // divided by 8 blocks per world unit.
        Assert.Equal((4 + 0.125f) / 8, Preview().transform.localScale.z, 4);

        Device.trigger = 0;
        Frames(1);
        // Both corners are inclusive: 3 by 2 by 4 blocks.
        Assert.Equal(3 * 2 * 4, Count(Plank));
        Assert.Equal(Plank, BlockAt(12, 6, 13));
    }

    [Fact]
    public void RaycastModePaintsTheBlockAheadAndGripClearsTheRay()
    {
        var controller = StartWithWands();
        foreach (var z in new[] { 14, 20, 30 }) // the last beyond 2 units
            Sandbox.PlaceBlock(new Vector3i(10, 5, z), new Vector3i(11, 6, z + 1), Stone, true);
        PressMenu(2);
        Aim(controller, 10, 5, 10);
        Device.trigger = 1;
        Frames(2);
        // The controller sits at z 1.25 units. The first stone ahead, at block 14 (1.75 units), is
        // painted and the stone behind it is left alone.
        Assert.Equal(Plank, BlockAt(10, 5, 14));
        Assert.Equal(Stone, BlockAt(10, 5, 20));
        Device.trigger = 0;
        Frames(1);

        Device.pressed.Add(EVRButtonId.k_EButton_Grip);
        Frames(2);
        // Grip clears every block along the ray within reach. Block 20 starts at 2.5 units, 1.25
        // ahead; block 30 starts 2.5 ahead, past 2 units, so it stays.
        Assert.Equal(0, BlockAt(10, 5, 14));
        Assert.Equal(0, BlockAt(10, 5, 20));
        Assert.Equal(Stone, BlockAt(10, 5, 30));
    }

    [Fact]
    public void GrenadeIsThrownWithTheHandAndBlastsTheWallItHits()
    {
        var controller = StartWithWands();
        Sandbox.PlaceBlock(new Vector3i(0, 0, 20), new Vector3i(64, 16, 28), Stone, true);
        PressMenu(3);
        Aim(controller, 10, 5, 8);
        Device.trigger = 1;
        Frames(1);
        var grenade = Object.FindObjectOfType<Explosive>();
        // The grenade appears one block, 0.125 units, ahead of the hand.
        Assert.Equal(controller.transform.position.z + 0.125f, grenade.transform.position.z, 4);
        Device.pulses.Clear();
        for (var i = 0; i < 3; i++)
        {
            // Frames only advance the stepped clock; the sleeps put wall-clock time between the
            // 0.3 unit moves of the hand.
            Thread.Sleep(60);
            controller.transform.position += new Vector3(0, 0, 0.3f);
            Frames(1);
        }
        Assert.Contains((ushort)500, Device.pulses);

        Device.trigger = 0;
        Frames(3);
        // Three frames after release, the grenade has reached the wall at z 20 and blasted it, and
        // its body is hidden.
        Assert.Equal(0, BlockAt(10, 5, 20));
        Assert.False(grenade.GetComponent<MeshRenderer>().enabled);
        Frames(8);
        Assert.True(grenade.GetComponent<ParticleSystem>().particleCount > 0);
        Assert.NotNull(Object.FindObjectOfType<Explosive>());
        // The grenade object stays while its particles play and is gone 61 frames later.
        Frames(61);
        Assert.Null(Object.FindObjectOfType<Explosive>());
    }

    [Fact]
    public void GrenadeBouncesOffSlowHitsAndIsRemovedBelowTheWorld()
    {
        StartEmpty();
        Sandbox.PlaceBlock(Vector3i.Zero, new Vector3i(8, 1, 64), Stone, true);
        var falling = Object.Instantiate(Sandbox.ExplosivePrefab).GetComponent<Explosive>();
        var bouncing = Object.Instantiate(Sandbox.ExplosivePrefab).GetComponent<Explosive>();
        bouncing.transform.position = new Vector3(0.5f, 0.5f, 0.5f);
        // Both start half a unit up. The bouncing one is over the stone floor, which covers x 0 to
        // 1 unit; the falling one at x 2.5 has no floor below.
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
        // The lowest point is the floor's top, 1 block or 0.125 units, so the grenade never sinks
        // into it.
        Assert.Equal(0.125f, lowest, 3);
        // Rising after the low point means it bounced, and the floor block under it is still stone
        // because a slow hit does not blast.
        Assert.True(bouncing.transform.position.y > lowest && BlockAt(4, 0, 4) == Stone);

        Frames(10);
        Assert.Same(bouncing, Object.FindObjectOfType<Explosive>()); // the falling one is gone
    }

    [Fact]
    public void MenuCyclesModesAndSwipesStepTheBlock()
    {
        var controller = StartWithWands();
        var renderer = controller.GetComponent<MeshRenderer>();
        var preview = Preview();
        // Four presses cycle green, blue, red and back to white, so white is the starting mode.
        foreach (var color in new[] { new Color(0, 1, 0, 0.25f), new Color(0, 0, 1, 0.25f), new Color(1, 0, 0, 0.25f), new Color(1, 1, 1, 0.25f) })
        {
            PressMenu(1);
            Assert.Equal(color, renderer.material.color);
            // The preview shows in every mode but red, the grenade mode, because only red has no
            // green or blue.
            Assert.Equal(color.g + color.b > 0, preview.enabled);
        }

        Device.touched.Add(EVRButtonId.k_EButton_Axis0);
        // The second swipe is under 45 degrees; the third wraps past the last block, skipping air.
        foreach (var (x, y, block) in new[] { (1, 0, "plank"), (1, 0.5f, "plank"), (0, 1, "stone"), (1, 0, "plank"), (0, -1, "leaves") })
        {
            Device.touchpad = new Vector2(x, y);
            Frames(1);
            // The preview shader's _Value is the block's top face index over 256.
            Assert.Equal(Block.Get(block).GetFaceIndex(YMax) / 256f, preview.material.GetFloat("_Value"));
        }
        Device.pressed.Add(EVRButtonId.k_EButton_Grip);
        Frames(2);
        // Grip sets the preview value to 255/256.
        Assert.Equal(255 / 256f, preview.material.GetFloat("_Value"));
    }

    [Fact]
    public void CrosshairFacesTheCameraAndDrawsTheLineFromTheWand()
    {
        var controller = StartWithWands();
        var head = Sandbox.TrackedDevicesParent.GetComponentsInChildren<Camera>().Single();
        head.transform.position = new Vector3(4, 3, 0);
        var crosshair = Object.FindObjectOfType<Crosshair>();
        Frames(1);
        var away = (crosshair.transform.position - head.transform.position).normalized;
        // A dot product of 1 means the crosshair's forward points straight away from the head.
        Assert.Equal(1, Vector3.Dot(crosshair.transform.forward, away), 4);
        Assert.True(crosshair.LineRenderer.enabled);
        // The line starts at the wand and ends at the crosshair.
        Assert.Equal(controller.transform.position.x, crosshair.LineRenderer.GetPosition(0).x, 5);
        Assert.Equal(crosshair.transform.position.z, crosshair.LineRenderer.GetPosition(1).z, 5);

        // With no start point the line is hidden.
        crosshair.LineStart = null;
        Frames(1);
        Assert.False(crosshair.LineRenderer.enabled);
    }

    [Fact]
    public void MeshesShareCornersLeaveOutHiddenFacesAndFollowBorderEdits()
    {
        StartEmpty();
        Sandbox.PlaceBlock(new Vector3i(6, 4, 4), new Vector3i(7, 5, 5), Stone, true);
        Frames(1);
        var mesh = MeshOf(0, 0, 0);
        // One lone block draws 6 faces of 4 corners each: 24 distinct vertices.
        Assert.Equal(24, mesh.GetIndices(0).Distinct().Count());

        Sandbox.PlaceBlock(new Vector3i(7, 4, 4), new Vector3i(9, 5, 5), Stone, true);
        Frames(1);
        // Blocks 6 and 7 in root 0 draw 9 quads: 2 each for top, bottom, front and back, plus the
        // x-min end. The x-max face is hidden by block 8 in root 1.
        Assert.Equal(4 * 9, mesh.GetIndices(0).Length);
        // Root 1's block 8 draws 5 quads, since its x-min side touches block 7.
        Assert.Equal(4 * 5, MeshOf(1, 0, 0).GetIndices(0).Length);
        // Two top quads side by side share their middle edge: 6 corners, not 8.
        Assert.Equal(6, mesh.normals.Count(n => n.y == 1));
        Assert.All(mesh.colors.Where((c, i) => mesh.normals[i].y == 1), c => Assert.Equal(1 / 255f, c.a, 5));

        var cube = Object.Instantiate(Sandbox.ExplosivePrefab).GetComponent<MeshFilter>().sharedMesh;
        // The grenade's cube has 24 vertices, one set of 4 per face.
        Assert.Equal(24, cube.vertices.Length);
    }

    [Fact]
    public void BlockRegistryServesBlocksByIndexAndName()
    {
        var grass = Block.Get("grass");
        Assert.Same(grass, Block.Get(grass.Index));
        // Air, index 0, and leaves are transparent; grass is not.
        Assert.True(Block.Get(0).Transparent && Block.Get("leaves").Transparent && !grass.Transparent);
        Assert.NotEqual(grass.GetFaceIndex(YMax), grass.GetFaceIndex(XMin));
        Assert.Equal(Block.Get("stone").GetFaceIndex(YMax), Block.Get("stone").GetFaceIndex(ZMin));
        Assert.Null(Block.Get("obsidian"));
    }

    [Fact]
    public void AtlasesAreCutIntoLayersFromTheTopLeftTile()
    {
        Assert.Equal((16, 16, 256), (TextureAtlas.Tiles.width, TextureAtlas.Tiles.height, TextureAtlas.Tiles.depth));
        // Tiles holds 256 layers of 16 by 16; Particles holds 64 layers, each 8 wide.
        Assert.Equal((8, 64), (TextureAtlas.Particles.width, TextureAtlas.Particles.depth));

        var texture = new Texture2D(32, 32);
        // Rows run from the bottom; each pixel carries its tile (read from the top left) and its row.
        texture.SetPixels(Enumerable.Range(0, 32 * 32).Select(i => new Color((1 - i / 512) * 2 + i % 32 / 16, i / 32 % 16, 0)).ToArray());
        // A 32 by 32 texture cut into 16 by 16 tiles gives 4 layers. In the pixels, red is 0 or 1
        // for the top row of tiles and 2 or 3 for the bottom row.
        var pixels = TextureAtlas.Generate(texture, 16, 16).GetPixels();
        // Layer n holds red n, so layers run from the top-left tile across and then down.
        Assert.All(Enumerable.Range(0, 4 * 256), i => Assert.Equal(i / 256, pixels[i].r));
        // Within a layer, rows keep their bottom-up order: pixel 80 is row 5 and pixel 255 is row
        // 15.
        Assert.Equal(new float[] { 0, 5, 15 }, new[] { pixels[0].g, pixels[5 * 16].g, pixels[255].g });
    }

    [Fact]
    public void OctreeSetsGetsMergesKeepsFacesAndRoundTrips()
    {
        Sandbox = Scene.Build(SavePath);
        // A level 3 tree spans 8 cells a side, 512 in all. Coordinates are relative to the tree.
        var tree = new Octree(Sandbox, new Vector3i(-10, -10, -10), 3, 0);
        // Set reports a change, so writing the same value twice returns false.
        Assert.True(tree.Set(new Vector3i(1, 2, 3), Stone));
        Assert.False(tree.Set(new Vector3i(1, 2, 3), Stone));
        Assert.Equal((Stone, 0), (tree.Get(new Vector3i(1, 2, 3)), tree.Get(new Vector3i(1, 2, 2))));
        // Filling the 2 by 2 by 2 cube at x 0..1, y 2..3, z 2..3 merges it into one level 1 leaf.
        for (var i = 0; i < 8; i++) tree.Set(new Vector3i(i & 1, 2 + (i >> 1 & 1), 2 + (i >> 2)), Stone);
        var merged = tree.FindDown(new Vector3i(1, 2, 3), 0);
        Assert.True(merged.Level == 1 && !merged.HasChildren);

        // Clearing the whole span collapses the tree to a single leaf.
        tree.Set(Vector3i.Zero, new Vector3i(8, 8, 8), 0);
        Assert.False(tree.HasChildren);
        tree.Set(Vector3i.Zero, new Vector3i(1, 8, 8), Stone);
        // The x-min face is all stone; the x-max face is all air, so it is not solid; FaceValue
        // gives -1 for a mixed face such as y-min.
        Assert.Equal((true, Stone, false, 0, -1), (tree.IsFaceSolid(XMin), tree.FaceValue(XMin), tree.IsFaceSolid(XMax), tree.FaceValue(XMax), tree.FaceValue(YMin)));
        tree.Set(new Vector3i(0, 5, 6), Block.Get("leaves").Index);

        var stream = new MemoryStream();
        tree.Save(new BinaryWriter(stream));
        stream.Position = 0;
        // The tree is loaded at a different origin, so the stream does not tie values to a
        // position.
        var loaded = new Octree(Sandbox, new Vector3i(-20, -20, -20), 3, 0);
        loaded.Load(new BinaryReader(stream));
        Assert.All(Enumerable.Range(0, 512), i => Assert.Equal(tree.Get(new Vector3i(i % 8, i / 8 % 8, i / 64)), loaded.Get(new Vector3i(i % 8, i / 8 % 8, i / 64))));
        // The transparent leaves placed on the x-min face make it non-solid and mixed after
        // loading.
        Assert.Equal((false, -1), (loaded.IsFaceSolid(XMin), loaded.FaceValue(XMin)));
    }
}
