// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, behaviours and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || b is null ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>Copies an asset (material, mesh, texture...) with its serialized fields; game objects copy their hierarchy.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            Cloning.CopyFields(this, copy, new Dictionary<Object, Object>());
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, false, (position, rotation));

        static Object Copy(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (Dead(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            GameObject copy = Cloning.Clone(source, parent, worldStays, pose);
            return original is Component c ? copy.GetComponents<Component>()[Array.IndexOf(source.GetComponents<Component>(), c)] : copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Dead(obj))
                EngineHost.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj))
                return;
            if (obj is GameObject go)
                go.DestroyNow();
            else if (obj is Component c)
                c.gameObject.RemoveComponent(c);
            else
                obj.destroyed = true;
        }

        /// <summary>The components of type T on active objects, in the order the objects were made.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            EngineHost.Scene.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject adding;
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, whose tag setter throws a
        /// UnityException for a tag that is not defined.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? typeof(RectTransform) : typeof(Transform));
            EngineHost.Scene.Add(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        Component Add(Type type)
        {
            GameObject previous = adding;
            adding = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.gameObject = this;
                components.Add(c);
                return c;
            }
            finally
            {
                adding = previous;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                    ((RectTransform)Add(typeof(RectTransform))).TakeOver(transform);
                return transform;
            }
            Component c = Add(componentType);
            if (activeInHierarchy && c is MonoBehaviour mb)
                mb.Wake();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            // An attempt to destroy a Transform is silently ignored in this stub, unlike Unity,
            // which logs an error and keeps the component.
            if (c is Transform)
                return;
            if (c is MonoBehaviour mb)
                mb.Retire();
            components.Remove(c);
            c.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        /// <summary>
        /// A destroyed game object gives null here, unlike Unity, which throws a
        /// MissingReferenceException when a destroyed GameObject is used.
        /// </summary>
        public Component GetComponent(Type type) => destroyed ? null : components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy)
                    return;
                found.AddRange(go.components.Where(type.IsInstanceOfType));
                foreach (Transform child in go.transform)
                    Walk(child.gameObject);
            }
            if (!destroyed)
                Walk(this);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().FirstOrDefault();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            for (Transform t = destroyed ? null : transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.components.Where(type.IsInstanceOfType));
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            if (value == active || destroyed)
                return;
            bool was = activeInHierarchy;
            active = value;
            Transform.Activation(transform, was);
        }

        internal void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.Cast<Transform>().ToArray())
                child.gameObject.DestroyNow();
            if (activeInHierarchy)
                foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToArray())
                    mb.Disable();
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToArray())
                mb.Retire();
            transform.Detach();
            destroyed = true;
            foreach (Component c in components)
                c.destroyed = true;
            EngineHost.Scene.Remove(this);
        }

        internal void SetActiveQuietly(bool value) => active = value;
        internal override Object CloneAsset() => Cloning.Clone(this, null, false, null);
    }

    public class Component : Object
    {
        GameObject owner;

        protected Component()
        {
            owner = GameObject.adding;
        }

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner?.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value)
                    return;
                on = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy)
                {
                    if (value)
                        mb.Wake();
                    else
                        mb.Disable();
                }
            }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled, retired;

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found))
                return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        /// <summary>Sends a lifecycle message; an exception is logged as the engine logs it, and the frame goes on.</summary>
        internal void Send(string message)
        {
            MethodInfo method = Message(GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The exception is written to standard output in this stub, unlike Unity, which
                // reports it through Debug.LogException.
                System.Console.WriteLine(e.InnerException);
            }
        }

        internal void Wake()
        {
            if (retired)
                return;
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (enabled && !onEnabled && !destroyed && gameObject.activeInHierarchy)
            {
                onEnabled = true;
                Send("OnEnable");
            }
        }

        internal void Disable()
        {
            if (!onEnabled)
                return;
            onEnabled = false;
            Send("OnDisable");
        }

        internal void Retire()
        {
            if (retired)
                return;
            Disable();
            retired = true;
            if (awoken)
                Send("OnDestroy");
        }
    }

    /// <summary>Instantiate's deep copy: the hierarchy, its components' serialized fields (public or [SerializeField];
    /// every field of the engine's own components), references inside the copy remapped to the copy.</summary>
    static class Cloning
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly object Skip = new object();

        public static GameObject Clone(GameObject source, Transform parent, bool worldStays, (Vector3 position, Quaternion rotation)? pose)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Shell(source, map);
            Transform t = copy.transform, s = source.transform;
            t.SetParent(parent, false);
            if (pose.HasValue)
                t.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            else if (parent is not null && worldStays)
                t.SetPositionAndRotation(s.position, s.rotation);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform))
                {
                    CopyFields(c, pair.Value, map);
                    if (c is Behaviour b)
                        ((Behaviour)pair.Value).on = b.on;
                }
            copy.SetActiveQuietly(source.activeSelf);
            if (copy.activeInHierarchy)
                Transform.Activation(t, false);
            return copy;
        }

        static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActiveQuietly(false);
            map[source] = copy;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            source.transform.CopyLocal(copy.transform);
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
            {
                GameObject.adding = copy;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                GameObject.adding = null;
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform)
            {
                GameObject sub = Shell(child.gameObject, map);
                sub.transform.SetParent(copy.transform, false);
                sub.SetActiveQuietly(child.gameObject.activeSelf);
            }
            return copy;
        }

        static bool Engine(Type type) => type.Namespace != null && (type.Namespace.StartsWith("UnityEngine") || type.Namespace == "TMPro");

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(Fields))
                    if ((Engine(type) || f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly)
                    {
                        object value = Remap(f.GetValue(from), map);
                        if (value != Skip)
                            f.SetValue(to, value);
                    }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    Array copy = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsPrimitive)
                        for (int i = 0; i < array.Length; i++)
                            copy.SetValue(Nullify(Remap(array.GetValue(i), map)), i);
                    return copy;
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list)
                        newList.Add(Nullify(Remap(item, map)));
                    return newList;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || t.IsValueType && (Engine(t) || t.Namespace == "System"))
                return value;
            if (!t.IsSerializable || value is Delegate || t.Namespace != null && t.Namespace.StartsWith("System"))
                return Skip;
            object clone = t.IsValueType ? value : Activator.CreateInstance(t, true);
            CopyFields(value, clone, map);
            return clone;
        }

        static object Nullify(object value) => value == Skip ? null : value;
    }
}
