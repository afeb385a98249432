// Stand-in for Unity, not Unity itself: only the members that the plug-in, the add-on replacements
// and the host's part use. Objects live in one list; Engine.RunFrame runs a frame as Unity does
// (Time advances, then Update runs on every live, enabled MonoBehaviour in creation order), and
// Engine.Clear ends the scene. UI hit tests use axis-aligned screen rectangles.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.time += seconds;
            foreach (GameObject go in Live.ToArray())
            {
                foreach (Component component in go.components.ToArray())
                {
                    if (!go.destroyed && component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled)
                    {
                        Send(behaviour, "Update");
                    }
                }
            }
        }

        // Destroys every object that is not kept across scenes (the plug-ins' objects are).
        public static void Clear()
        {
            foreach (GameObject go in Live.ToArray())
            {
                if (!go.kept)
                {
                    Object.Destroy(go);
                }
            }
        }

        // Calls a Unity message such as Awake or Update, public or not, when the component has one.
        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destruction is immediate and only GameObjects are handled; a component passed in is
        /// ignored. Unity instead destroys at the end of the frame and also removes a single
        /// component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go && !go.destroyed)
            {
                go.destroyed = true;
                Engine.Live.Remove(go);
                foreach (Component component in go.components.ToArray())
                {
                    Engine.Send(component, "OnDestroy");
                }
                foreach (GameObject child in Engine.Live.ToArray())
                {
                    if (child.transform.parent == go.transform)
                    {
                        Destroy(child);
                    }
                }
            }
        }

        public static void DontDestroyOnLoad(Object obj) => ((GameObject)obj).kept = true;

        // Components of type T on active objects; inactive ones, such as item prefabs, are left out.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Live)
            {
                if (go.activeInHierarchy)
                {
                    found.AddRange(go.GetComponents<T>());
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        internal bool kept;
        private bool active = true;

        // As in Unity, naming typeof(RectTransform) gives the object a RectTransform.
        public GameObject(string name = "GameObject", params Type[] componentTypes)
        {
            this.name = name;
            bool rect = Array.IndexOf(componentTypes, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.Live.Add(this);
            foreach (Type type in componentTypes)
            {
                if (type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once even when the object is inactive, unlike Unity, which holds Awake
            // back until the object becomes active; OnEnable and Start are never sent.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            T[] all = GetComponents<T>();
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component component in t.gameObject.components)
                {
                    if (type.IsInstanceOfType(component))
                    {
                        return component;
                    }
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Transform parent { get; private set; }

        /// <summary>
        /// Only the parent link changes. Position stays a plain field that does not follow the
        /// parent, unlike Unity's transform hierarchy.
        /// </summary>
        public void SetParent(Transform newParent) => parent = newParent;
    }

    // A screen-space rectangle of sizeDelta centred on position.
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored, so every rectangle is tested as if it sat on a screen-space overlay
        /// canvas.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            Math.Abs(screenPoint.x - rect.position.x) <= rect.sizeDelta.x / 2f && Math.Abs(screenPoint.y - rect.position.y) <= rect.sizeDelta.y / 2f;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    root = t.gameObject.GetComponent<Canvas>() ?? root;
                }
                return root;
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer
    }

    public static class Application
    {
        /// <summary>
        /// This stub always gives LinuxPlayer, unlike Unity, which reports the platform it is
        /// running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    // The host moves the pointer and presses a button; the press is down for the next frame run.
    public static class Input
    {
        private static int pressedButton = -1;
        private static int pressedFrame = -1;

        public static Vector3 mousePosition { get; set; }

        public static void PressMouseButton(int button)
        {
            pressedButton = button;
            pressedFrame = Time.frameCount + 1;
        }

        public static bool GetMouseButtonDown(int button) => button == pressedButton && pressedFrame == Time.frameCount;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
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

        public static Vector2 zero => default;
    }

    public struct Vector2Int
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        /// <summary>
        /// The struct has no fields, so identity equals default. In Unity, identity is (0, 0, 0, 1)
        /// and differs from the all-zero default.
        /// </summary>
        public static Quaternion identity => default;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        private void Awake() => current = this;

        private void OnDestroy()
        {
            if (current == this)
            {
                current = null;
            }
        }

        // Every active rectangle that holds the point, the last created (drawn on top) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            for (int i = Engine.Live.Count - 1; i >= 0; i--)
            {
                GameObject go = Engine.Live[i];
                // Any active object with a RectTransform counts as a hit. Unity needs a
                // raycast-target Graphic under a raycaster.
                if (go.activeInHierarchy && go.transform is RectTransform rect && RectTransformUtility.RectangleContainsScreenPoint(rect, eventData.position, null))
                {
                    raycastResults.Add(new RaycastResult { gameObject = go });
                }
            }
        }

        // A button pressed this frame goes to the first handler under the pointer.
        private void Update()
        {
            for (int button = 0; button <= (int)PointerEventData.InputButton.Middle; button++)
            {
                if (!Input.GetMouseButtonDown(button))
                {
                    continue;
                }
                var eventData = new PointerEventData(this) { position = new Vector2(Input.mousePosition.x, Input.mousePosition.y), button = (PointerEventData.InputButton)button };
                var hits = new List<RaycastResult>();
                RaycastAll(eventData, hits);
                // When the top hit has no handler, the hits beneath it are tried in turn, unlike
                // Unity's input module, which uses only the first hit and its parents.
                foreach (RaycastResult hit in hits)
                {
                    IPointerDownHandler handler = hit.gameObject.GetComponentInParent<IPointerDownHandler>();
                    if (handler != null)
                    {
                        handler.OnPointerDown(eventData);
                        break;
                    }
                }
            }
        }
    }
}
