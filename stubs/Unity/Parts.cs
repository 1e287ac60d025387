// Stand-in for the Unity engine's rendering, lights, physics, UI and images: plain data holders that keep
// what the code sets. Raycasts test the live box colliders; ImageConversion.LoadImage reads a PNG or JPEG's size.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width, height;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, name = texture.name };
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image's size from a PNG header or a JPEG frame; other bytes are refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                (tex.width, tex.height) = (BigEndian(data, 16, 4), BigEndian(data, 20, 4));
                return true;
            }
            for (var i = 2; data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && i + 8 < data.Length; i += 2 + BigEndian(data, i + 2, 2))
            {
                // A start-of-frame marker (0xC0 to 0xCF, except 0xC4, 0xC8 and 0xCC) holds the size.
                if (data[i] == 0xFF && data[i + 1] >= 0xC0 && data[i + 1] <= 0xCF && data[i + 1] is not (0xC4 or 0xC8 or 0xCC))
                {
                    (tex.height, tex.width) = (BigEndian(data, i + 5, 2), BigEndian(data, i + 7, 2));
                    return true;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] data, int at, int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                value = value << 8 | data[at + i];
            }
            return value;
        }
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();

        public static int PropertyToID(string name) =>
            Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
    }

    public sealed class Material : Object
    {
        public Color color = Color.white;
        public Texture mainTexture;
        internal readonly HashSet<int> properties = new();
        internal readonly HashSet<string> keywords = new();

        internal Material(string name, params string[] propertyNames)
        {
            this.name = name;
            foreach (var property in propertyNames)
            {
                properties.Add(Shader.PropertyToID(property));
            }
        }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            properties.UnionWith(source.properties);
            keywords.UnionWith(source.keywords);
        }

        public bool HasProperty(int nameID) => properties.Contains(nameID);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] materials = Array.Empty<Material>();
        private readonly MaterialPropertyBlock block = new();

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => Copy(block, properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => Copy(properties, block);

        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.colors.Clear();
            foreach (var (id, value) in from.colors)
            {
                to.colors[id] = value;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public enum LightType
    {
        Point,
    }

    public enum LightShadows
    {
        None,
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
        public LightShadows shadows;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        /// <summary>Whether a world point lies in the box, widened by a margin.</summary>
        internal bool Contains(Vector3 point, float margin)
        {
            var local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            var half = Vector3.Scale(size, transform.lossyScale) / 2f;
            return Math.Abs(local.x) <= half.x + margin && Math.Abs(local.y) <= half.y + margin && Math.Abs(local.z) <= half.z + margin;
        }

        /// <summary>Whether a ray enters the box within the distance, and how far along it; 0 when it starts inside.</summary>
        internal bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            var inverse = Quaternion.Inverse(transform.rotation);
            var from = inverse * (origin - transform.position);
            var along = inverse * direction;
            var half = Vector3.Scale(size, transform.lossyScale) / 2f;
            float near = 0f, far = maxDistance;
            foreach (var (o, d, h) in new[] { (from.x, along.x, half.x), (from.y, along.y, half.y), (from.z, along.z, half.z) })
            {
                if (MathF.Abs(d) < 1e-6f)
                {
                    if (MathF.Abs(o) > h)
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                var (t1, t2) = ((-h - o) / d, (h - o) / d);
                (near, far) = (MathF.Max(near, MathF.Min(t1, t2)), MathF.Min(far, MathF.Max(t1, t2)));
            }
            distance = near;
            return near <= far;
        }
    }

    public sealed class Rigidbody : Component
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>
        /// Empty, unlike Unity, which pushes transform changes to the physics scene. Raycast here
        /// reads each collider's current transform directly, so nothing is stale.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// The nearest live box collider on the mask's layers that the ray enters within the distance.
        /// As in Unity, a ray that starts inside a collider does not hit it.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var along = direction.normalized;
            var nearest = float.PositiveInfinity;
            foreach (var go in Engine.liveObjects.Where(go => (layerMask & 1 << go.layer) != 0 && go.activeInHierarchy))
            {
                if (go.GetComponent<BoxCollider>() is { } box && box.Hit(origin, along, maxDistance, out var distance) && distance > 0f)
                {
                    nearest = MathF.Min(nearest, distance);
                }
            }
            hitInfo = new RaycastHit { point = origin + along * nearest };
            return nearest <= maxDistance;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers =
            ["Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small"];

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var name in layerNames)
            {
                mask |= NameToLayer(name) is var layer and >= 0 ? 1 << layer : 0;
            }
            return mask;
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
    }

    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text;
        public TextAlignmentOptions alignment;
        public float fontSize;
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
