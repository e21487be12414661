// Stand-in for the engine's object model: objects, components, the scene and the fixed time step.
// Plain C#; it does what the plug-in and the host's part ask of the engine, nothing more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        public virtual string name { get { return objectName; } set { objectName = value; } }
        internal bool destroyed;

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        // A destroyed object compares equal to null and converts to false, as the engine's do.
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        public static T Instantiate<T>(T original) where T : Object
        {
            var go = original as GameObject;
            if (go != null) return (T)(Object)GameObject.CloneTree(go, null);
            // A component is copied on its own, still pointing at the original's game object and
            // added to none; Unity's Instantiate of a component clones its whole game object and
            // returns the copy's component.
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return GameObject.CloneTree(original, parent);
        }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here; Unity destroys the object after the current
            // frame's update.
            if (!obj) return;
            var go = obj as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            var component = obj as Component;
            if (component != null)
            {
                // No OnDestroy message is sent for a lone component here, though Unity calls
                // OnDestroy on a script that is destroyed.
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }
            obj.destroyed = true;
        }

        // The scene's objects that a scene change keeps; the rest go with it (see Stage.Load).
        internal static readonly HashSet<GameObject> keptOnLoad = new HashSet<GameObject>();
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) keptOnLoad.Add(go.transform.root.gameObject);
        }

        // Enabled components of the given type on live, active scene objects.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject.live.Where(g => !g.destroyed && g.activeInHierarchy && g.scene.IsValid())
                .SelectMany(g => g.components.OfType<T>())
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
        }
    }

    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        // Set by the game's content on its prefabs: an asset belongs to no scene.
        internal bool asset;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            live.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene { get { return new Scene(!transform.root.gameObject.asset); } }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// scripts, and Awake on first activation.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() where T : class
        {
            return components.OfType<T>().ToArray();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Runs the new component's Awake when its object is active, as the engine does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) component.SendMessage("Awake");
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var component in components.ToArray()) component.SendMessage("OnDestroy");
            foreach (var component in components) component.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            live.Remove(this);
        }

        // Copies the hierarchy with every component. In the copy, arrays held in component fields
        // are new arrays, and references into the copied hierarchy point at the copy's objects.
        internal static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyObject(original, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent);
            foreach (var pair in map)
            {
                if (pair.Value is Component && !(pair.Value is Transform)) Remap((Component)pair.Value, map);
            }
            // The copy's components get no Awake here, whereas Unity runs Awake on the scripts of
            // an active instantiated object.
            return copy;
        }

        static GameObject CopyObject(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            copy.transform.position = original.transform.position;
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var component in original.components)
            {
                if (component is Transform) continue;
                var clone = component.CloneFor(copy);
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in original.transform.children)
            {
                CopyObject(child.gameObject, map).transform.SetParent(copy.transform);
            }
            return copy;
        }

        static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (var t = component.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    Object target;
                    if (value is Object && map.TryGetValue((Object)value, out target))
                    {
                        field.SetValue(component, target);
                    }
                    else if (value is Array)
                    {
                        var array = (Array)((Array)value).Clone();
                        for (int i = 0; i < array.Length; i++)
                        {
                            if (array.GetValue(i) is Object && map.TryGetValue((Object)array.GetValue(i), out target))
                                array.SetValue(target, i);
                        }
                        field.SetValue(component, array);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        internal virtual Component CloneFor(GameObject owner)
        {
            // Every field is copied, serialized or not; Unity's copy takes over only serialized
            // fields and leaves the others at their initial values.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        // Calls a message method (Awake, FixedUpdate, OnDestroy) found by name, private or not.
        internal void SendMessage(string method)
        {
            // Only this component's own method is called, and nothing happens if it has none;
            // Unity's SendMessage reaches every script on the game object and logs an error when
            // none receives it.
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Stored per transform: moving a parent leaves its children where they were, whereas in
        /// Unity children follow their parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public Transform root { get { return parent == null ? this : parent.root; } }

        public void SetParent(Transform newParent)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class Collider : Component { }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        class Routine { public IEnumerator body; public int afterStep; public float wakeTime; }
        List<Routine> routines = new List<Routine>();

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (MonoBehaviour)base.CloneFor(owner);
            copy.routines = new List<Routine>();
            return copy;
        }

        // Runs to the first yield now; Time.Step resumes it after.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var r = new Routine { body = routine };
            if (Advance(r)) routines.Add(r);
            return new Coroutine();
        }

        static bool Advance(Routine r)
        {
            if (!r.body.MoveNext()) return false;
            // Any yielded value other than WaitForSeconds, a nested coroutine included, waits one
            // step only; Unity waits for a yielded coroutine to finish.
            var wait = r.body.Current as WaitForSeconds;
            r.afterStep = Time.steps;
            r.wakeTime = Time.fixedTime + (wait != null ? wait.seconds : 0f);
            return true;
        }

        internal void ResumeCoroutines()
        {
            foreach (var r in routines.ToArray())
            {
                if (!this) return;
                if (Time.steps <= r.afterStep || Time.fixedTime < r.wakeTime - 1e-4f) continue;
                if (!Advance(r)) routines.Remove(r);
            }
        }
    }

    public sealed class Coroutine { }
    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float fixedTime { get; private set; }
        internal static int steps;

        // The host's part: one fixed step. FixedUpdate runs on every live, enabled MonoBehaviour,
        // then their coroutines resume.
        public static void Step()
        {
            steps++;
            fixedTime += fixedDeltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var b in behaviours) if (b && b.enabled) b.SendMessage("FixedUpdate");
            foreach (var b in behaviours) if (b) b.ResumeCoroutines();
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info   : Game] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning: Game] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error  : Game] " + message); }
    }
}
