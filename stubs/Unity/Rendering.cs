/*
 * Stand-ins for Unity's rendering objects, which draw nothing here: Camera (a pinhole projection
 * looking along +z from its position), Canvas, CanvasGroup, Texture/Texture2D (keeps its pixels),
 * Sprite, Shader (property ids by name) and Material (keeps its shader, keywords, floats, colours
 * and textures).
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
        public float fieldOfView = 60f;
        /// <summary>
        /// Plain settable fields here, whereas Unity's Camera reports its pixel size read-only from
        /// its render target.
        /// </summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        /// <summary>
        /// Projection uses only the offset from the camera's position and ignores its rotation,
        /// unlike Unity, which first transforms the point by the camera's full view matrix.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = position - transform.position;
            float focal = pixelHeight * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            float depth = local.z;
            if (Math.Abs(depth) < 1e-6f)
            {
                depth = 1e-6f;
            }

            return new Vector3(pixelWidth * 0.5f + local.x / depth * focal, pixelHeight * 0.5f + local.y / depth * focal, local.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting;
        public float scaleFactor = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int anisoLevel;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public bool isReadable { get; private set; } = true;

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable || colors.Length != pixels.Length)
            {
                throw new ArgumentException("Texture is not readable or the pixel count does not match.");
            }

            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// Only the readable flag changes here; Unity's Apply also uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// The pivot, extrude and meshType arguments are dropped here, whereas a Unity sprite keeps
        /// its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
        }

        /// <summary>
        /// A named sprite as if loaded from the game's assets.
        /// </summary>
        public static Sprite CreateNamed(string name) => new Sprite { name = name };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        public static int PropertyToID(string propertyName)
        {
            lock (PropertyIds)
            {
                if (!PropertyIds.TryGetValue(propertyName, out int id))
                {
                    id = PropertyIds.Count + 1;
                    PropertyIds[propertyName] = id;
                }

                return id;
            }
        }

        /// <summary>
        /// An unknown name yields a new Shader here, unlike Unity, which returns null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string shaderName)
        {
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(shaderName, out Shader shader))
                {
                    shader = new Shader { name = shaderName };
                    Shaders[shaderName] = shader;
                }

                return shader;
            }
        }
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> keywords;
        private readonly Dictionary<int, float> floats;
        private readonly Dictionary<int, Color> colors;
        private readonly Dictionary<int, Texture> textures;

        public Material(Shader shader)
        {
            this.shader = shader;
            keywords = new HashSet<string>();
            floats = new Dictionary<int, float>();
            colors = new Dictionary<int, Color>();
            textures = new Dictionary<int, Texture>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            keywords = new HashSet<string>(source.keywords);
            floats = new Dictionary<int, float>(source.floats);
            colors = new Dictionary<int, Color>(source.colors);
            textures = new Dictionary<int, Texture>(source.textures);
        }

        public Shader shader { get; set; }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color value) ? value : default;

        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture value) ? value : null;
    }
}
