// Stand-in for the Unity engine's player loop, written for this project: the scene and its frames, run by
// the host (the start and the tests).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { Space }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Engine
    {
        private class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public int Frame;
            public float Time;
        }

        // The objects in the scene; prefabs and destroyed objects are not among them.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        private static readonly List<Object> _sPending = new List<Object>();
        private static readonly List<Routine> _sRoutines = new List<Routine>();

        // An object outside the scene, for Instantiate to copy: only its copies get Awake, Update and render calls.
        public static GameObject CreatePrefab(string name)
        {
            var prefab = new GameObject(name) { inScene = false };
            scene.Remove(prefab);
            return prefab;
        }

        public static void PressKey(KeyCode key) => Input.keysDown.Add(key);

        // Runs one frame: Update on each enabled behaviour in the scene, the coroutines,
        // OnWillRenderObject for each camera on the objects that have a renderer, then the frame's
        // destructions.
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            // Only Update runs: this stub never calls Start, LateUpdate or FixedUpdate, which
            // Unity calls for behaviours that define them.
            foreach (var behaviour in Behaviours(scene.ToArray())) Call(behaviour, "Update");

            foreach (var routine in _sRoutines.ToArray())
            {
                if (routine.Owner.destroyed) _sRoutines.Remove(routine);
                else if (Time.frameCount >= routine.Frame && Time.time >= routine.Time && !Advance(routine)) _sRoutines.Remove(routine);
            }

            // Every object with a renderer counts, with no culling and no check of
            // Renderer.enabled; Unity calls OnWillRenderObject only for an object a camera is
            // about to render.
            var rendered = scene.Where(o => o.components.Any(c => c is Renderer)).ToArray();
            foreach (var camera in scene.SelectMany(o => o.components).OfType<Camera>().Where(c => c.enabled).ToArray())
            {
                Camera.current = camera;
                foreach (var behaviour in Behaviours(rendered)) Call(behaviour, "OnWillRenderObject");
            }
            Camera.current = null;

            Input.keysDown.Clear();
            DestroyPending();
        }

        // Closes the player: destroys every object, so that OnDestroy runs, and leaves an empty scene; the VR
        // stand-in forgets its devices, as a new run starts with none.
        public static void Quit()
        {
            foreach (var o in scene.ToArray()) Destroy(o);
            DestroyPending();
            _sRoutines.Clear();
            Input.keysDown.Clear();
            Time.time = 0;
            SteamVR_Controller.Reset();
        }

        private static IEnumerable<MonoBehaviour> Behaviours(GameObject[] objects) =>
            objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToArray().Where(b => b.enabled && b.awoken);

        private static void Call(object target, string method)
        {
            for (var type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        internal static void Awake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.awoken) return;
            behaviour.awoken = true;
            Call(behaviour, "Awake");
        }

        internal static void AwakeAll(GameObject obj)
        {
            foreach (var component in obj.components.ToArray()) Awake(component);
            foreach (var child in obj.transform.children.ToArray()) AwakeAll(child.gameObject);
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { Owner = owner, Body = body };
            if (Advance(routine)) _sRoutines.Add(routine);
        }

        private static bool Advance(Routine routine)
        {
            if (!routine.Body.MoveNext()) return false;
            routine.Frame = Time.frameCount + 1;
            routine.Time = routine.Body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0;
            return true;
        }

        // Copies an object with its children and components; references inside the copy point into the copy.
        // The copy is in the scene, and its Awake calls run.
        internal static GameObject Instantiate(GameObject original)
        {
            var copies = new Dictionary<object, object>();
            var copy = Clone(original, null, copies);
            foreach (var pair in copies)
            {
                if (!(pair.Key is Component source) || source is Transform) continue;
                for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    // Every field is copied, private ones included, and other references stay
                    // shared with the original; Unity's Instantiate copies only serialized fields,
                    // so there a private field without SerializeField starts at its default.
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(source);
                        if (value != null && copies.TryGetValue(value, out var inCopy)) value = inCopy;
                        else if (value is Array array) value = array.Clone();
                        field.SetValue(pair.Value, value);
                    }
                }
                if (pair.Value is MonoBehaviour behaviour) behaviour.awoken = false;
            }
            AwakeAll(copy);
            return copy;
        }

        private static GameObject Clone(GameObject original, Transform parent, Dictionary<object, object> copies)
        {
            var copy = new GameObject(original.name);
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var added = (Component)Activator.CreateInstance(component.GetType());
                copy.Attach(added);
                copies[component] = added;
            }
            foreach (var child in original.transform.children) Clone(child.gameObject, copy.transform, copies);
            return copy;
        }

        internal static void Destroy(Object obj)
        {
            if (!obj.destroyed && !_sPending.Contains(obj)) _sPending.Add(obj);
        }

        private static void DestroyPending()
        {
            while (_sPending.Count > 0)
            {
                var obj = _sPending[0];
                _sPending.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) DestroyNow(component);
                gameObject.transform.SetParent(null, false);
                scene.Remove(gameObject);
                gameObject.destroyed = true;
                return;
            }
            var destroyed = (Component)obj;
            destroyed.destroyed = true;
            if (destroyed is MonoBehaviour behaviour && behaviour.awoken) Call(behaviour, "OnDestroy");
            if (!(destroyed is Transform)) destroyed.gameObject.components.Remove(destroyed);
        }
    }
}
