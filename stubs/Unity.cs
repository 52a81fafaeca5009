// Stand-in for the Unity engine (UnityEngine): only the members NortaVex and the other stand-ins use,
// plus a plain engine loop (Engine.Frame, Engine.LoadScene, Engine.Quit). No rendering, physics or assets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly List<Object> Live = new();
        private bool _destroyed;
        private string _name = string.Empty;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once here, firing OnDisable and OnDestroy immediately; Unity defers
        /// destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Clones a GameObject: its components are made anew, in the same order, so each Awake wires the clone.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Unity copies field values and child objects and also accepts a component as the
            // original; here only component types are recreated with default fields, and a
            // component original throws on this cast.
            GameObject source = (GameObject)(Object)original;
            GameObject clone = new(source.name + "(Clone)");
            foreach (Component component in source.Components.Where(component => component is not Transform))
            {
                clone.AddComponent(component.GetType());
            }

            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return (T)(Object)clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // An inactive GameObject itself is still returned here, whereas Unity leaves out
            // objects that are not active.
            return Live.OfType<T>().Where(item => item is not Component component || component.gameObject.activeSelf).ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            gameObject.scene = SceneManager.DontDestroyOnLoadScene;
        }

        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object? left, Object? right)
        {
            bool leftNull = left is null || left._destroyed;
            bool rightNull = right is null || right._destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object? left, Object? right) => !(left == right);

        public override bool Equals(object? other) => other is Object otherObject ? this == otherObject : other is null && _destroyed;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public Scene scene { get; internal set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs Awake and then OnEnable, as the engine does.</summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true)!;
            component.gameObject = this;
            Components.Add(component);
            // Awake and OnEnable run even when the GameObject is inactive; Unity waits until it
            // becomes active.
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Send("Awake");
                behaviour.Send("OnEnable");
            }

            return component;
        }

        public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public void SetActive(bool value)
        {
            // Only the flag changes: unlike Unity, no OnEnable or OnDisable is sent to the
            // behaviours.
            activeSelf = value;
        }

        internal override void DestroyNow()
        {
            foreach (Component component in Components.ToList())
            {
                Destroy(component);
            }

            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T? GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour behaviour)
            {
                behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
            }

            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform? parent { get; set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls an engine message (Awake, Update, OnDestroy...) when the behaviour declares it.</summary>
        internal void Send(string message)
        {
            for (Type? type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo? method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first camera on an active object; Unity's main looks only for an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, in any scene.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);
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

        public static Vector3 zero => new(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt(((a.x - b.x) * (a.x - b.x)) + ((a.y - b.y) * (a.y - b.y)) + ((a.z - b.z) * (a.z - b.z)));

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>Degrees about z, then x, then y, as the engine applies them.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float sin = (float)Math.Sin(half);
            return new Quaternion(ax * sin, ay * sin, az * sin, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            (a.w * b.x) + (a.x * b.w) + (a.y * b.z) - (a.z * b.y),
            (a.w * b.y) - (a.x * b.z) + (a.y * b.w) + (a.z * b.x),
            (a.w * b.z) + (a.x * b.y) - (a.y * b.x) + (a.z * b.w),
            (a.w * b.w) - (a.x * b.x) - (a.y * b.y) - (a.z * b.z));

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Quaternion rotated = rotation * new Quaternion(point.x, point.y, point.z, 0f) * new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
            return new Vector3(rotated.x, rotated.y, rotated.z);
        }
    }

    /// <summary>The stand-in's engine loop: frames, scene loads and quitting.</summary>
    public static class Engine
    {
        /// <summary>Advances unscaled time and calls Update on every live, active behaviour.</summary>
        public static void Frame(float seconds = 0.1f)
        {
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour != null && behaviour.gameObject.activeSelf)
                {
                    behaviour.Send("Update");
                }
            }
        }

        /// <summary>
        /// Unloads the active scene (objects kept by DontDestroyOnLoad stay), makes the named scene
        /// active, lets build create its objects, then raises sceneLoaded.
        /// </summary>
        public static void LoadScene(string sceneName, Action? build = null)
        {
            Scene previous = SceneManager.GetActiveScene();
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().Where(gameObject => gameObject.scene.Equals(previous)).ToList())
            {
                Object.Destroy(gameObject);
            }

            Scene scene = SceneManager.Open(sceneName);
            build?.Invoke();
            SceneManager.RaiseSceneLoaded(scene);
        }

        /// <summary>Calls OnApplicationQuit on every behaviour, then destroys every object.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                behaviour.Send("OnApplicationQuit");
            }

            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToList())
            {
                Object.Destroy(gameObject);
            }

            Object.Live.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public readonly struct Scene
    {
        private readonly int _handle;

        internal Scene(string name, int handle)
        {
            this.name = name;
            _handle = handle;
        }

        public string name { get; }

        public bool IsValid() => _handle != 0;
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static int _lastHandle = 1;

        internal static readonly Scene DontDestroyOnLoadScene = new("DontDestroyOnLoad", 1);

        public static event Action<Scene, LoadSceneMode>? sceneLoaded;

        public static Scene GetActiveScene() => _active;

        internal static Scene Open(string sceneName) => _active = new Scene(sceneName, ++_lastHandle);

        internal static void RaiseSceneLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
