// The start: plays the engine's part for the sandbox. It builds the scene that a scene file would hold,
// runs frames in real time for a few seconds, then quits as closing the player would, so that the world
// is saved to world.dat in the working directory.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Valve.VR;

public static class Scene
{
    /// <summary>
    /// Builds the scene: the Sandbox with its prefabs, and the tracked devices (the head-mounted display
    /// at index 0, controllers at 1 and 2). The Sandbox wakes once its fields are filled.
    /// </summary>
    public static Sandbox Build(string savePath = null)
    {
        var sandboxObject = new GameObject("Sandbox");
        sandboxObject.SetActive(false);
        var sandbox = sandboxObject.AddComponent<Sandbox>();
        if (savePath != null) sandbox.SavePath = savePath;
        sandbox.Material = new Material();
        sandbox.ControllerMaterial = new Material();

        var grenade = Engine.CreatePrefab("Grenade");
        grenade.AddComponent<MeshFilter>();
        grenade.AddComponent<MeshRenderer>().sharedMaterial = new Material();
        grenade.AddComponent<ParticleSystem>();
        grenade.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material();
        grenade.AddComponent<AudioSource>();
        grenade.AddComponent<Explosive>();
        sandbox.ExplosivePrefab = grenade;

        var crosshair = Engine.CreatePrefab("Crosshair");
        crosshair.AddComponent<Crosshair>().LineRenderer = crosshair.AddComponent<LineRenderer>();
        sandbox.CrosshairPrefab = crosshair;

        var preview = Engine.CreatePrefab("Block preview");
        preview.AddComponent<MeshRenderer>().sharedMaterial = new Material();
        sandbox.BlockPreviewPrefab = preview;

        var devices = new GameObject("Tracked devices");
        sandbox.TrackedDevicesParent = devices.transform;
        AddDevice(devices, "Head", 0, TrackedDeviceClass.HMD).AddComponent<Camera>();
        AddDevice(devices, "Left controller", 1, TrackedDeviceClass.Controller).AddComponent<MeshRenderer>();
        AddDevice(devices, "Right controller", 2, TrackedDeviceClass.Controller).AddComponent<MeshRenderer>();

        sandboxObject.SetActive(true);
        return sandbox;
    }

    private static GameObject AddDevice(GameObject parent, string name, uint index, TrackedDeviceClass deviceClass)
    {
        var device = new GameObject(name);
        device.transform.SetParent(parent.transform, false);
        var tracker = device.AddComponent<SteamVR_TrackedObject>();
        tracker.index = index;
        tracker.isValid = true;
        var input = SteamVR_Controller.Input((int)index);
        input.valid = true;
        input.deviceClass = deviceClass;
        return device;
    }
}

public static class Program
{
    public static void Main()
    {
        var sandbox = Scene.Build();
        const int framesPerSecond = 30;
        var clock = Stopwatch.StartNew();
        for (var frame = 1; frame <= 3 * framesPerSecond; frame++)
        {
            Engine.Step(1f / framesPerSecond);
            var ahead = (double)frame / framesPerSecond - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
        Engine.Quit();
        Console.WriteLine($"Ran {3 * framesPerSecond} frames; the world is saved to {sandbox.SavePath}.");
    }
}
