// Stand-in for the Unity engine: a plain object model holding only the members that Plugin.cs,
// the game's stand-in and the start call. Nothing is rendered; IMGUI prints its controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The rotation argument is ignored here, and the copies get no Awake or OnEnable call,
            // unlike Unity, which applies the rotation and sends those messages to the new
            // object's active scripts.
            GameObject copy = Copy(original, new Dictionary<object, object>());
            copy.transform.position = position;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Component
        {
            var map = new Dictionary<object, object>();
            Copy(original.gameObject, map).transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        // Copies the whole hierarchy, then points the copies' fields at the copied objects, as
        // Unity does; each copied UnityEvent gets its own list of listeners.
        private static GameObject Copy(GameObject original, Dictionary<object, object> map)
        {
            GameObject copy = Clone(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>())
            {
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = f.GetValue(c);
                        if (value != null && map.TryGetValue(value, out object mapped)) f.SetValue(c, mapped);
                        else if (value is UnityEvent e) f.SetValue(c, e.Copy());
                    }
                }
            }
            return copy;
        }

        private static GameObject Clone(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name);
            copy.activeSelf = original.activeSelf;
            map[original] = copy;
            copy.components.Clear();
            foreach (Component c in original.components)
            {
                Component k = c.Copy();
                map[c] = k;
                copy.components.Add(k);
            }
            copy.transform.parent = null;
            copy.transform.children = new List<Transform>();
            foreach (Transform child in original.transform.children)
            {
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        // Every GameObject made, so Camera.main and the start can find them.
        public static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            components.Add(new Transform { gameObject = this });
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; internal set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (!activeInHierarchy) return;
            // OnEnable reaches every Behaviour below, even one whose enabled is false, and
            // deactivating sends no OnDisable; Unity skips disabled Behaviours and sends OnDisable
            // when an object goes inactive.
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>())
            {
                b.Call("OnEnable");
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            if (c is UI.Graphic && !(transform is RectTransform))
            {
                // UI parts live on a RectTransform, which takes the old transform's place.
                Transform old = transform;
                var rect = new RectTransform { gameObject = this, parent = old.parent, children = old.children, position = old.position, localScale = old.localScale };
                components[0] = rect;
                if (old.parent != null) old.parent.children[old.parent.children.IndexOf(old)] = rect;
                foreach (Transform child in old.children) child.parent = rect;
            }
            components.Add(c);
            // Awake runs here even when the object is inactive; Unity waits until the object is
            // first active.
            c.Call("Awake");
            if (activeInHierarchy) c.Call("OnEnable");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The cube gets no MeshFilter here, unlike Unity's primitive, which has one.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component Copy() => (Component)MemberwiseClone();

        // Runs a message such as Awake or OnEnable when the component declares it.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; internal set; }
        internal List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        // The stand-in has no rotation: the way an object faces is set directly.
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        /// <summary>
        /// worldPositionStays is ignored and position keeps its value, unlike Unity, which keeps
        /// the world pose when it is true and the local pose when it is false.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child's exact name matches here; Unity's Find also takes a slash-separated
        /// path to deeper children.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any camera on an active object counts here, the earliest made first; Unity's main is the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.all.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    public class Renderer : Component
    {
        /// <summary>
        /// The material property below reads and writes this same field, so reading it makes no
        /// copy, unlike Unity, where the first read gives the renderer its own material.
        /// </summary>
        public Material sharedMaterial;
        // Assigning material gives this renderer its own material.
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
        }
    }

    public class Shader : Object
    {
        // Only the built-in shaders are known; another name gives null, as for a shader Unity lacks.
        public static Shader Find(string name) => name == "Standard" || name == "Unlit/Texture" ? new Shader { name = name } : null;
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // Decodes the image with StbImageSharp and takes its size; false for data it can't decode.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    /// <summary>
    /// Record equality makes == exact for these vectors, while Unity's == for vectors treats values
    /// within a small tolerance as equal.
    /// </summary>
    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public override string ToString() => FormattableString.Invariant($"({x}, {y})");
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height);

    public enum PrimitiveType { Cube }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here; Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static void Box(Rect position, string text) => Console.WriteLine($"== {text} ==");
    }

    public static class GUILayout
    {
        // In place of mouse and keyboard, a frame holds at most one of these: a click on the first
        // control whose label contains pendingClick, or pendingText typed into the text field.
        public static string pendingClick, pendingText;

        private static bool Clicked(string text)
        {
            if (pendingClick == null || !text.Contains(pendingClick)) return false;
            pendingClick = null;
            return true;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (Clicked(text)) value = !value;
            Console.WriteLine($"[{(value ? "x" : " ")}]{text}");
            return value;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Console.WriteLine($"<{text}>");
            return Clicked(text);
        }

        public static void Label(string text, params GUILayoutOption[] options) => Console.WriteLine(text);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            if (pendingText != null)
            {
                text = pendingText.Length > maxLength ? pendingText.Substring(0, maxLength) : pendingText;
                pendingText = null;
            }
            Console.WriteLine($"[{text}]");
            return text;
        }

        public static void Space(float pixels)
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }

        internal UnityEvent Copy() => new UnityEvent { listeners = new List<UnityAction>(listeners) };
    }
}
