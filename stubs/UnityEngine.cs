// Stand-in for Unity's engine (UnityEngine and UnityEngine.UI), which only the game ships. It is
// not Unity: it keeps plain objects and plain geometry (world units are screen pixels, with no
// rotation or scale), and makes the calls Unity makes into behaviours (Awake, OnDisable,
// OnDestroy). The host sets the time and runs the frames.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        // As in Unity, a destroyed object converts to false and compares equal to null.
        public static implicit operator bool(Object o)
        {
            return !(o is null) && !o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return a ? ReferenceEquals(a, b) : !b;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Unity defers destruction to the end of the frame, but here it happens within this call,
        /// OnDisable and OnDestroy included, so the object reads as null right after.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Only GameObjects are ever destroyed here, each with its components and children.
            (obj as GameObject)?.Kill();
        }

        /// <summary>Every live object of type T on an active GameObject, as Unity finds them.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    found.Add(g);
                }
                foreach (Component c in go.components)
                {
                    if (c is T t)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public string name;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Unity adds every component type passed in, but this stub only looks for
            // RectTransform to choose the transform and ignores the rest.
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0
                ? Attach(new RectTransform())
                : Attach(new Transform());
            All.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy =>
            this && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            T c = Attach(new T());
            // Unity calls Awake as the component is added, whatever its access.
            (c as MonoBehaviour)?.Send("Awake");
            // Unity calls Awake only once the GameObject is active and follows it with OnEnable
            // and later Start; this stub calls Awake at once, active or not, and never calls
            // OnEnable or Start.
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c && c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            // Activating sends nothing here, where Unity would call OnEnable.
            if (was && !activeInHierarchy)
            {
                Broadcast("OnDisable");
            }
        }

        /// <summary>Calls the method on every behaviour of this object that declares it.</summary>
        public void SendMessage(string methodName)
        {
            // Unity's SendMessage by default logs an error when no component has the method; here
            // a missing method is passed over without a word.
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour b && b)
                {
                    b.Send(methodName);
                }
            }
        }

        // Sends to this object and to the children that were active with it.
        private void Broadcast(string methodName)
        {
            SendMessage(methodName);
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.Broadcast(methodName);
                }
            }
        }

        internal void Kill()
        {
            if (!this)
            {
                return;
            }
            // Children first, while each can still tell whether it was active.
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Kill();
            }
            bool active = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                c.Kill(active);
            }
            transform.SetParent(null, false);
            MarkDestroyed();
            All.Remove(this);
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal void Kill(bool active)
        {
            if (this is MonoBehaviour b)
            {
                if (active)
                {
                    b.Send("OnDisable");
                }
                b.Send("OnDestroy");
            }
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        // Unity finds these methods by name, private ones included.
        internal void Send(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation;

        public Transform parent { get; private set; }

        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                localPosition = newParent == null ? world : world - newParent.position;
            }
        }

        public void SetAsLastSibling()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent.children.Add(this);
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + point;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 sizeDelta;

        /// <summary>Bottom-left, top-left, top-right, bottom-right, from the pivot and sizeDelta.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // Unity derives the rect from the anchors, offsets and parent size, but this stub
            // reads sizeDelta alone and ignores anchors, offsets and scale.
            Vector3 p = position;
            float left = p.x - pivot.x * sizeDelta.x;
            float bottom = p.y - pivot.y * sizeDelta.y;
            float right = left + sizeDelta.x;
            float top = bottom + sizeDelta.y;
            corners[0] = new Vector3(left, bottom, p.z);
            corners[1] = new Vector3(left, top, p.z);
            corners[2] = new Vector3(right, top, p.z);
            corners[3] = new Vector3(right, bottom, p.z);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint,
            Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.position;
            localPoint = new Vector2(screenPoint.x - p.x, screenPoint.y - p.y);
            return true;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public static class Screen
    {
        // 0 means unknown, as on a display that reports no DPI; the host may set it.
        public static float dpi { get; set; }
    }

    public static class Time
    {
        // The host advances these as it runs the frames.
        public static float time { get; set; }
        public static float fixedTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Round(float value) => (float)Math.Round(value);

        public static bool Approximately(float a, float b)
        {
            // Unity's tolerance is 1e-6 of the larger magnitude with a floor of eight float
            // epsilons, while here the floor is 1e-6 itself, so values near zero count as equal
            // more loosely.
            return Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 max => new Vector3(center.x + size.x / 2f, center.y + size.y / 2f, center.z + size.z / 2f);
    }

    public class Material : Object
    {
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's header; false for bytes that are not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also decodes JPG and fills the pixels, but this stub accepts only
            // PNG and reads just the width and height.
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                return false;
            }
            // The IHDR chunk comes first: width and height are big-endian at bytes 16 and 20.
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot is dropped here, while a Unity sprite keeps it.
            return new Sprite { texture = texture, rect = rect };
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }
}
