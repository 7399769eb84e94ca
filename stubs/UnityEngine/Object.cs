// Stand-in of Unity's UnityEngine.Object: names, instance ids, Unity's null semantics after Destroy,
// Instantiate and the object searches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => this.instanceId;

        /// <summary>Releases what the object holds; GameObject and Component extend it.</summary>
        internal virtual void DestroyNow() => this.destroyed = true;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => this.instanceId;
        public override string ToString() => $"{this.name} ({this.GetType().FullName})";

        /// <summary>
        /// Destruction happens at once here and the delay t is ignored, unlike Unity, which waits t
        /// seconds and then carries the destruction out only after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target) => GameObject.Of(target)?.MarkDontDestroyOnLoad();

        public static T Instantiate<T>(T original) where T : Object => (T)Prefab.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Prefab.Clone(original, parent);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            GameObject[] all;
            lock (GameObject.SceneObjects) all = GameObject.SceneObjects.ToArray();
            foreach (GameObject go in all)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                found.AddRange(go.components.OfType<T>().Where(c => includeInactive || !(c is Behaviour b) || b.enabled));
            }
            return found.ToArray();
        }
    }
}
