// Stand-in for the Unity engine's rendering, particle, audio and resource types, written for this project:
// nothing is drawn or played, only kept as data.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace UnityEngine
{
    public enum MeshTopology { Quads }

    public class Mesh : Object
    {
        public Bounds bounds;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        private int[] _indices = new int[0];

        public void Clear(bool keepVertexLayout) =>
            (vertices, normals, uv, colors, _indices) = (new Vector3[0], new Vector3[0], new Vector2[0], new Color[0], new int[0]);

        /// <summary>
        /// Topology and submesh are ignored and one index list is kept for all submeshes, unlike
        /// Unity, which keeps indices per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => _indices = (int[])indices.Clone();

        public int[] GetIndices(int submesh) => (int[])_indices.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshCollider : Component { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        private bool _ownsMaterial;
        private MaterialPropertyBlock _propertyBlock;

        // The renderer's own material: the first read copies the shared one, as the engine does.
        public Material material
        {
            get
            {
                if (!_ownsMaterial && sharedMaterial != null) sharedMaterial = new Material(sharedMaterial);
                _ownsMaterial = true;
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _ownsMaterial = false;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _propertyBlock = properties;
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class Material : Object
    {
        public Texture mainTexture;
        public Color color = Color.white;
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material() { }

        public Material(Material source)
        {
            mainTexture = source.mainTexture;
            color = source.color;
            _floats = new Dictionary<string, float>(source._floats);
        }

        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var value) ? value : 0;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public enum TextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        protected Color[] pixels;

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
    }

    public class Texture2D : Texture
    {
        // A texture whose pixels run in rows from the bottom to the top, as the engine gives them.
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture3D : Texture
    {
        public int depth;

        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            pixels = new Color[width * height * depth];
        }

        public void Apply(bool updateMipmaps) { }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            // Only Texture2D loads, from a PNG under Resources beside the program; any other type
            // or a missing file gives null, whereas Unity loads any asset type from the project's
            // Resources folders.
            if (typeof(T) != typeof(Texture2D) || !File.Exists(file)) return null;
            ImageResult image;
            using (var stream = File.OpenRead(file)) image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height);
            var pixels = new Color[image.Width * image.Height];
            for (var y = 0; y < image.Height; y++)
                for (var x = 0; x < image.Width; x++)
                {
                    var i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            texture.SetPixels(pixels);
            return texture as T;
        }
    }

    public class ParticleSystem : Component
    {
        public float emissionRate, startSize, startSpeed;
        public int particleCount;

        /// <summary>
        /// Only adds to a count that never falls; Unity spawns particles that die and leave the
        /// count.
        /// </summary>
        public void Emit(int count) => particleCount += count;
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float pitch = 1;

        public void Stop() { }
        public void PlayOneShot(AudioClip clip) { }
    }
}
