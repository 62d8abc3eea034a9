using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene and Block one registry: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds the start's scene with a save file of its own, and quits it after the test.
public abstract class SceneTest : IDisposable
{
    protected readonly string SavePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
    protected Sandbox Sandbox;

    protected static int Stone => Block.Get("stone").Index;
    protected static int Plank => Block.Get("plank").Index;
    protected static SteamVR_Controller.Device Device => SteamVR_Controller.Input(1);

    public void Dispose()
    {
        Engine.Quit();
        File.Delete(SavePath);
    }

    protected static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Engine.Step(1f / 30);
    }

    // Starts the scene on a world of air.
    protected void StartEmpty()
    {
        Sandbox = Scene.Build(SavePath);
        Sandbox.PlaceBlock(Vector3i.Zero, new Vector3i(64, 16, 64), 0, true);
    }

    // Starts on an empty world past the first controller scan; returns the first controller, whose input is Device.
    protected SteamVR_TrackedObject StartWithWands()
    {
        StartEmpty();
        Frames(32);
        return Sandbox.TrackedDevicesParent.GetComponentsInChildren<SteamVR_TrackedObject>()[1];
    }

    // Presses and releases the menu button, a frame each, to step the wand's mode.
    protected static void PressMenu(int times)
    {
        for (var i = 0; i < times; i++)
        {
            Device.pressed.Add(Valve.VR.EVRButtonId.k_EButton_ApplicationMenu);
            Frames(1);
            Device.pressed.Clear();
            Frames(1);
        }
    }

    protected int BlockAt(int x, int y, int z) => Sandbox.FindRelative(new Vector3i(x, y, z), 0).Value;

    protected int Count(int value) => Enumerable.Range(0, 64 * 16 * 64).Count(i => BlockAt(i % 64, i / 64 % 16, i / 1024) == value);

    protected Mesh MeshOf(int x, int y, int z) =>
        Sandbox.GetComponentsInChildren<OctreeRoot>().Single(r => r.gameObject.name == $"Root ({x}, {y}, {z})").GetComponent<MeshFilter>().sharedMesh;

    // The first controller's block preview: the first renderer under the sandbox that is not a root's.
    protected MeshRenderer Preview() => Sandbox.GetComponentsInChildren<MeshRenderer>().First(r => r.GetComponent<OctreeRoot>() == null);

    // Puts the controller where its cursor, half a block ahead, is in the middle of the block.
    protected static void Aim(Component controller, int x, int y, int z) =>
        controller.transform.position = new Vector3(x + 0.5f, y + 0.5f, z) / 8;
}
