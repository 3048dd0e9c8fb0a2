// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// RectTransform, MonoBehaviour, Resources) and its frame loop. Plain objects that let the plugin
// and the game stand-in run outside Unity; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Clones the component's GameObject with all its components under the parent and returns
        /// the clone's matching component. Children are not cloned.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = ((Component)(object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)", false);
            foreach (var component in source.Components)
            {
                // A shallow copy: reference-type fields stay shared with the original, and no
                // Awake runs on the clone, whereas Unity copies serialized data and calls Awake on
                // the new object's scripts.
                var clone = (Component)component.MemberwiseClone();
                clone._instanceId = ++_nextInstanceId;
                clone.Attach(copy);
                var cloneTransform = clone as Transform;
                if (cloneTransform != null)
                {
                    cloneTransform.Detach();
                }
                copy.Components.Add(clone);
            }
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)(object)copy.Components[source.Components.IndexOf((Component)(object)original)];
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object from being destroyed when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Destroys at once rather than at the end of the frame; OnDestroy runs on each
        /// MonoBehaviour.
        /// </summary>
        public static void Destroy(Object target)
        {
            var gameObject = target as GameObject;
            if (gameObject != null)
            {
                foreach (var child in gameObject.transform.Children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (var component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
                GameObject.Live.Remove(gameObject);
                return;
            }
            var behaviour = target as MonoBehaviour;
            if (behaviour != null)
            {
                StandInLoop.StopCoroutines(behaviour);
                // Only OnDestroy runs here; Unity first calls OnDisable on a behaviour that is
                // enabled and active.
                StandInLoop.Invoke(behaviour, "OnDestroy");
            }
            var owned = target as Component;
            if (owned != null && owned.gameObject != null)
            {
                owned.gameObject.Components.Remove(owned);
            }
        }
    }

    public struct Scene
    {
        public string name;
        public bool isLoaded;
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order (stand-in only).</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform)
            {
                var rectTransform = new RectTransform();
                rectTransform.Attach(this);
                Components.Add(rectTransform);
            }
            Live.Add(this);
        }

        public Transform transform
        {
            get { return (Transform)Components[0]; }
        }

        /// <summary>Every object stands in one loaded scene.</summary>
        public Scene scene
        {
            get { return new Scene { name = "SampleScene", isLoaded = Live.Contains(this) }; }
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                var parent = transform.parent;
                return _activeSelf && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
            // behaviours, and deactivating an object stops its coroutines.
            _activeSelf = value;
        }

        /// <summary>Creates the component and calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            // Awake runs but OnEnable does not; Unity calls both when the object is active.
            StandInLoop.Invoke(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return Components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T GetComponent<T>() where T : class
        {
            return GetComponent(typeof(T)) as T;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
        }

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return _gameObject == null ? null : _gameObject.transform; }
        }

        public override string name
        {
            get { return _gameObject == null ? null : _gameObject.name; }
            set { _gameObject.name = value; }
        }

        public Component GetComponent(Type type)
        {
            return _gameObject.GetComponent(type);
        }

        public T GetComponent<T>() where T : class
        {
            return _gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(Transform node, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (var child in node.Children)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal List<Transform> Children = new List<Transform>();

        internal void Detach()
        {
            _parent = null;
            Children = new List<Transform>();
        }

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public int childCount
        {
            get { return Children.Count; }
        }

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (_parent != null)
            {
                _parent.Children.Remove(this);
            }
            // worldPositionStays is ignored, so localPosition and localScale are kept; Unity with
            // true recomputes them so that world position, rotation and scale stay the same.
            _parent = newParent;
            if (newParent != null)
            {
                newParent.Children.Add(this);
            }
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>Finds a direct child by name.</summary>
        public Transform Find(string childName)
        {
            return Children.FirstOrDefault(child => child.name == childName);
        }

        public void SetAsLastSibling()
        {
            if (_parent != null)
            {
                _parent.Children.Remove(this);
                _parent.Children.Add(this);
            }
        }

        /// <summary>Applies this transform's scale and position, then each parent's.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            // No rotation is modelled; Unity also applies each level's rotation.
            var scale = localScale;
            var point = new Vector3(
                localPosition.x + position.x * scale.x,
                localPosition.y + position.y * scale.y,
                localPosition.z + position.z * scale.z);
            return _parent == null ? point : _parent.TransformPoint(point);
        }

        public Vector3 lossyScale
        {
            get
            {
                var scale = localScale;
                return _parent == null ? scale : Vector3.Scale(scale, _parent.lossyScale);
            }
        }
    }

    /// <summary>Every GameObject has one. Layout is not simulated: rect is sizeDelta around pivot.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Rect rect
        {
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even when the object is inactive; Unity refuses that with an error and
            // returns null.
            var coroutine = new Coroutine(this, routine);
            StandInLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            StandInLoop.Coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        private readonly IEnumerator _routine;
        private int _resumeFrame;
        private float _resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _routine = routine;
        }

        internal bool Ready
        {
            get { return StandInLoop.FrameCount >= _resumeFrame && Time.unscaledTime >= _resumeTime; }
        }

        /// <summary>Runs to the next yield: null waits a frame, WaitForSecondsRealtime its time.</summary>
        internal void Step()
        {
            if (!_routine.MoveNext())
            {
                StandInLoop.Coroutines.Remove(this);
                return;
            }
            // Any other yielded value, such as a nested IEnumerator or Coroutine, waits one frame
            // here; Unity would wait until that routine finishes.
            var wait = _routine.Current as WaitForSecondsRealtime;
            _resumeFrame = StandInLoop.FrameCount + 1;
            _resumeTime = wait == null ? 0f : Time.unscaledTime + wait.waitTime;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }

    public static class Resources
    {
        /// <summary>Every live component of the type.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : class
        {
            // Only components on live GameObjects are returned; Unity also returns assets such as
            // font assets and materials.
            return GameObject.Live.ToArray().SelectMany(owner => owner.Components.OfType<T>()).ToArray();
        }
    }

    /// <summary>
    /// Frame driver (stand-in only): does the engine's part of a frame for the host and the tests.
    /// </summary>
    public static class StandInLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly MethodInfo SendWillRenderCanvases = typeof(Canvas).GetMethod("SendWillRenderCanvases", BindingFlags.Static | BindingFlags.NonPublic);
        internal static int FrameCount;

        /// <summary>
        /// Advances Time.unscaledTime, calls Start once and Update on each active MonoBehaviour,
        /// steps the coroutines that are due, then calls Canvas.SendWillRenderCanvases as Unity
        /// does before canvases render.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            FrameCount++;
            Time.unscaledTime += seconds;
            var behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>()
                .Where(behaviour => behaviour.enabled && behaviour.gameObject.activeInHierarchy).ToArray();
            foreach (var behaviour in behaviours.Where(behaviour => !behaviour.Started))
            {
                behaviour.Started = true;
                Invoke(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
            {
                Invoke(behaviour, "Update");
            }
            foreach (var coroutine in Coroutines.ToArray())
            {
                // Coroutines step here whether or not the owner's object is active; Unity stops
                // them when the object is deactivated.
                if (Coroutines.Contains(coroutine) && coroutine.Ready)
                {
                    coroutine.Step();
                }
            }
            SendWillRenderCanvases.Invoke(null, null);
        }

        /// <summary>Runs frames of the given length until the given time has passed.</summary>
        public static void RunFor(float seconds, float frameSeconds)
        {
            var end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end)
            {
                RunFrame(frameSeconds);
            }
        }

        /// <summary>
        /// Reset for tests: destroys every object, stops coroutines, sets the clock to 0 and gives
        /// the font engine and TMP settings their defaults.
        /// </summary>
        public static void Reset()
        {
            foreach (var gameObject in GameObject.Live.ToArray())
            {
                if (GameObject.Live.Contains(gameObject) && gameObject.transform.parent == null)
                {
                    Object.Destroy(gameObject);
                }
            }
            GameObject.Live.Clear();
            Coroutines.Clear();
            FrameCount = 0;
            Time.unscaledTime = 0f;
            TextCore.LowLevel.FontEngine.Reset();
            TMPro.TMP_Settings.fallbackFontAssets.Clear();
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            Coroutines.RemoveAll(coroutine => coroutine.Owner == owner);
        }

        /// <summary>Calls a lifecycle method of any access level declared on the type or a base.</summary>
        internal static void Invoke(object target, string methodName)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(target, null);
                    }
                    catch (TargetInvocationException error)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }
}
