// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI), which cannot run here. A plain model
// written from what the plugin and the example call: object lifetime, a transform hierarchy, UI
// rectangles, and a frame loop (Engine.Frame) that runs behaviours and rebuilds dirty graphics.
using System;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;
using UnityEngine.UI;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => Mathf.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        internal static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    /// <summary>Holds a rotation as Euler angles in degrees, which is all the callers read.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
        /// <summary>
        /// Truncates and does not clamp, whereas Unity clamps each channel to 0..1 and rounds: 0.5
        /// gives 127 here and 128 in Unity.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), (byte)(c.a * 255f));
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public struct Rect
    {
        public Vector2 size;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp(float value, float min, float max) => MathF.Max(min, MathF.Min(max, value));
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The host's frame entry, standing in for the engine's player loop.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static double elapsed;

        /// <summary>Runs every Update, then every LateUpdate, then rebuilds the dirty graphics shown.</summary>
        public static void Frame(double seconds)
        {
            // Summed in double: a float sum of 0.1 s steps drifts, so a check every 0.5 s would
            // sometimes wait six frames instead of five.
            elapsed += seconds;
            Time.unscaledTime = (float)elapsed;
            Behaviours.RemoveAll(behaviour => !behaviour);
            // No Start runs before the first Update, as it would in Unity.
            foreach (string step in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour && behaviour.isActiveAndEnabled)
                        behaviour.Call(step);
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour is Graphic graphic && graphic && graphic.Dirty && graphic.isActiveAndEnabled && graphic.canvas)
                    graphic.Rebuild();
            }
        }
    }

    public class Object
    {
        private bool destroyed;
        public string name;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// Destroys at once, running OnDestroy and taking the children too, unlike Unity, which
        /// waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj)
                obj.Dispose();
        }

        internal virtual void Dispose()
        {
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform, when asked for, takes the place of the plain Transform.
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform))
                    AddComponent(type);
            }
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable runs, as it would in Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
                // Awake runs even on an inactive object, and no OnEnable follows, unlike Unity,
                // which waits for the object to be active.
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                    return found;
            }
            return default;
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal override void Dispose()
        {
            base.Dispose();
            foreach (Transform child in transform.Children.ToArray())
                Destroy(child.gameObject);
            foreach (Component component in components.ToArray())
                component.Dispose();
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's form without an includeInactive
            // argument passes over them.
            for (Transform current = transform; current; current = current.parent)
            {
                T found = current.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        // Every caller includes inactive objects, so the flag is not read.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = GetComponent<T>();
            if (found != null)
                return found;
            foreach (Transform child in transform.Children)
            {
                found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                    return found;
            }
            return default;
        }

        internal override void Dispose()
        {
            base.Dispose();
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the message method of this name, of any access, as the engine does.</summary>
        internal void Call(string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            GetType().GetMethod(message, flags, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }

        internal override void Dispose()
        {
            Call("OnDestroy");
            base.Dispose();
        }
    }

    /// <summary>A plain model: world position and rotation are the parent's plus the local ones.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public Quaternion rotation
        {
            get => parent ? new Quaternion { eulerAngles = parent.rotation.eulerAngles + localRotation.eulerAngles } : localRotation;
            set => localRotation = parent ? new Quaternion { eulerAngles = value.eulerAngles - parent.rotation.eulerAngles } : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion turn = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
                SetPositionAndRotation(world, turn);
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        /// <summary>
        /// Only a direct child with exactly this name is found; Unity also takes a path of names
        /// separated by '/'.
        /// </summary>
        public Transform Find(string childName) => Children.Find(child => child.gameObject.name == childName);

        public void SetAsFirstSibling()
        {
            parent.Children.Remove(this);
            parent.Children.Insert(0, this);
        }

        /// <summary>
        /// Adds the point to the world position, ignoring rotation and scale, whereas Unity applies
        /// both.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = Vector2.one * 0.5f;
        public Vector2 anchorMax = Vector2.one * 0.5f;
        public Vector2 pivot = Vector2.one * 0.5f;
        public Vector2 sizeDelta;

        // The anchored position serves as the local position, which is all the plain model needs.
        public Vector3 anchoredPosition3D
        {
            get => localPosition;
            set => localPosition = value;
        }

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += Vector2.Scale(move, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += Vector2.Scale(move, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform outer ? outer.rect.size : Vector2.zero;
                LayoutElement element = GetComponent<LayoutElement>();
                // Stands in for the layout pass: a group's child takes its width and its preferred height.
                if (element && parent && parent.GetComponent<VerticalLayoutGroup>())
                    return new Rect { size = new Vector2(parentSize.x, element.preferredHeight) };
                return new Rect { size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta };
            }
        }
    }

    public class Camera : Behaviour
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;

        public Canvas rootCanvas
        {
            get
            {
                Canvas outer = transform.parent ? transform.parent.GetComponentInParent<Canvas>() : null;
                return outer ? outer.rootCanvas : this;
            }
        }
    }

    public static class RectTransformUtility
    {
        // The UI here is flat and unscaled, so a point's screen position is its world x and y.
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => worldPoint;
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public enum FilterMode
    {
        Trilinear
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);

        // Nothing is uploaded anywhere, so there is nothing to do.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            ImageResult image;
            try
            {
                // Only the size is taken from the image; the pixels are dropped, while Unity
                // copies them into the texture.
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            texture.width = image.Width;
            texture.height = image.Height;
            return true;
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;
    }

    /// <summary>Holds the last mesh and texture a Graphic was rebuilt into, for the host to read.</summary>
    public sealed class CanvasRenderer : Component
    {
        public UIVertex[] vertices = new UIVertex[0];
        public int[] triangles = new int[0];
        public Texture texture;
    }
}

namespace UnityEngine.UI
{
    public sealed class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Triangles = new List<int>();

        public int currentVertCount => Vertices.Count;

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            Triangles.AddRange(new[] { idx0, idx1, idx2 });
        }

        public void Clear()
        {
            Vertices.Clear();
            Triangles.Clear();
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        internal bool Dirty;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public void SetAllDirty()
        {
            Dirty = true;
        }

        public void SetVerticesDirty()
        {
            Dirty = true;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        internal void Rebuild()
        {
            Dirty = false;
            var mesh = new VertexHelper();
            OnPopulateMesh(mesh);
            CanvasRenderer renderer = GetComponent<CanvasRenderer>();
            renderer.vertices = mesh.Vertices.ToArray();
            renderer.triangles = mesh.Triangles.ToArray();
            renderer.texture = mainTexture;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public sealed class LayoutElement : Behaviour
    {
        public float minHeight;
        public float preferredHeight;
    }

    public sealed class VerticalLayoutGroup : Behaviour
    {
    }
}
