// Stand-in of Unity's GameObject: the hierarchy node holding components, its active state and the
// messages that activation sends to behaviours.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// In this stub, GetComponentInParent returns components of inactive objects too. Unity's
    /// version without an includeInactive argument returns only components on active objects.
    /// </summary>
    public sealed class GameObject : Object
    {
        /// <summary>Every live object of the loaded scenes (prefab assets are not in it).</summary>
        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        internal bool dontDestroyOnLoad;
        private bool active = true;

        public Transform transform { get; internal set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool isAsset)
        {
            this.name = name;
            this.isAsset = isAsset;
            this.transform = new Transform();
            this.Attach(this.transform);
            if (!isAsset) lock (SceneObjects) SceneObjects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => this.active;
        public bool activeInHierarchy => !this.isAsset && !this.destroyed && this.active && (this.transform.parent == null || this.transform.parent.gameObject.activeInHierarchy);

        internal static GameObject Of(Object o) => o is GameObject g ? g : (o as Component)?.gameObject;

        internal void MarkDontDestroyOnLoad() => this.transform.root.gameObject.dontDestroyOnLoad = true;

        public void SetActive(bool value)
        {
            if (this.active == value) return;
            bool was = this.activeInHierarchy;
            this.active = value;
            PlayerLoop.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)this.AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = this.AddComponentSilently(type);
            if (this.activeInHierarchy) PlayerLoop.Activate(c);
            return c;
        }

        /// <summary>Adds without sending Awake/OnEnable; loading and cloning send them afterwards.</summary>
        internal Component AddComponentSilently(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(this.transform is RectTransform)) this.ReplaceTransform(new RectTransform());
                return this.transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            this.Attach(c);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            this.components.Add(c);
        }

        private void ReplaceTransform(RectTransform rect)
        {
            Transform old = this.transform;
            this.components[this.components.IndexOf(old)] = rect;
            rect.gameObject = this;
            rect.CopyFrom(old);
            this.transform = rect;
        }

        public T GetComponent<T>() => this.components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => this.components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = this.GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || this.activeInHierarchy || this.isAsset)
            {
                T own = this.GetComponent<T>();
                if (own != null) return own;
            }
            foreach (Transform child in this.transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = this.transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (this.destroyed) return;
            bool was = this.activeInHierarchy;
            foreach (Transform child in this.transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in this.components.ToArray()) PlayerLoop.Destroyed(c, was);
            this.transform.Link(null);
            foreach (Component c in this.components) c.destroyed = true;
            lock (SceneObjects) SceneObjects.Remove(this);
            base.DestroyNow();
        }

        internal void RemoveComponent(Component c)
        {
            PlayerLoop.Destroyed(c, this.activeInHierarchy);
            this.components.Remove(c);
            c.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => this.gameObject.transform;
        public override string name { get => this.gameObject.name; set => this.gameObject.name = value; }

        public T GetComponent<T>() => this.gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => this.gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => this.gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => this.gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => this.gameObject.GetComponentInParent<T>();

        /// <summary>
        /// Here, destroying a Transform destroys its whole object. Unity refuses to destroy a
        /// Transform component and logs an error instead.
        /// </summary>
        internal override void DestroyNow()
        {
            if (this is Transform) this.gameObject.DestroyNow();
            else if (!this.destroyed) this.gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;

        public bool enabled
        {
            get => this.enabledSelf;
            set
            {
                if (this.enabledSelf == value) return;
                this.enabledSelf = value;
                PlayerLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => this.enabledSelf && this.gameObject.activeInHierarchy;
    }
}
