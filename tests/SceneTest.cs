using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene and Block one registry: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the start's scene with a save file of its own, and quits it after the test.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected const float FrameTime = 1f / 30;
    protected readonly string SavePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
    protected Sandbox Sandbox;

    protected static int Stone => Block.Get("stone").Index;
    protected static int Plank => Block.Get("plank").Index;

    public void Dispose()
    {
        Engine.Quit();
        File.Delete(SavePath);
    }

    protected static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Engine.Step(FrameTime);
    }

    /// <summary>
    /// Starts the scene and clears its world to air.
    /// </summary>
    protected void StartEmpty()
    {
        Sandbox = Scene.Build(SavePath);
        Sandbox.PlaceBlock(Vector3i.Zero, new Vector3i(64, 16, 64), 0, true);
    }

    /// <summary>
    /// Starts on an empty world and runs past the first controller scan, so that both controllers
    /// have their Wand; returns the first controller.
    /// </summary>
    protected SteamVR_TrackedObject StartWithWands()
    {
        StartEmpty();
        Frames(32);
        return Sandbox.TrackedDevicesParent.GetComponentsInChildren<SteamVR_TrackedObject>()[1];
    }

    /// <summary>
    /// Presses and releases the menu button, a frame each, to step the wand's mode.
    /// </summary>
    protected static void PressMenu(SteamVR_Controller.Device device, int times)
    {
        for (var i = 0; i < times; i++)
        {
            device.pressed.Add(Valve.VR.EVRButtonId.k_EButton_ApplicationMenu);
            Frames(1);
            device.pressed.Clear();
            Frames(1);
        }
    }

    protected int BlockAt(int x, int y, int z) => Sandbox.FindRelative(new Vector3i(x, y, z), 0).Value;

    protected OctreeRoot Root(int x, int y, int z) =>
        Sandbox.GetComponentsInChildren<OctreeRoot>().Single(r => r.gameObject.name == $"Root ({x}, {y}, {z})");

    /// <summary>
    /// The first controller's block preview: the first renderer under the sandbox that is not a root's.
    /// </summary>
    protected MeshRenderer Preview() => Sandbox.GetComponentsInChildren<MeshRenderer>().First(r => r.GetComponent<OctreeRoot>() == null);

    protected static int Quads(Component root) => root.GetComponent<MeshFilter>().sharedMesh.GetIndices(0).Length / 4;

    /// <summary>
    /// Puts the controller where its cursor, half a block ahead, is in the middle of the block.
    /// </summary>
    protected static void Aim(Component controller, int x, int y, int z) =>
        controller.transform.position = new Vector3(x + 0.5f, y + 0.5f, z) / 8;
}
