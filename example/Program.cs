// The start: plays the engine's part. It builds the scene, runs 90 frames of 1/30 s in about as long,
// then quits as closing the player would, which saves the world to world.dat.
using System;
using System.Threading;
using UnityEngine;
using Valve.VR;

public static class Scene
{
    // The Sandbox with its prefabs, and the tracked devices: the head-mounted display at index 0,
    // controllers at 1 and 2. The Sandbox is copied into the scene, and wakes, once its fields are filled.
    public static Sandbox Build(string savePath = null)
    {
        var sandboxObject = Engine.CreatePrefab("Sandbox");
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

        return UnityEngine.Object.Instantiate(sandboxObject).GetComponent<Sandbox>();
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
        for (var frame = 0; frame < 90; frame++)
        {
            Engine.Step(1f / 30);
            Thread.Sleep(1000 / 30);
        }
        Engine.Quit();
        Console.WriteLine($"Ran 90 frames; the world is saved to {sandbox.SavePath}.");
    }
}
