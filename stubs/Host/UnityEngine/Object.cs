// Stand-in for Unity's scene objects: Object, GameObject, Component, Transform. Every live
// GameObject is listed, so FindObjectsOfType finds the components of the loaded scenes.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        internal bool Destroyed { get; private set; }

        public static void Destroy(Object obj)
        {
            // Takes effect at once, while Unity waits until the frame ends; a destroyed component
            // also stays in its GameObject's list.
            if (obj == null) return;
            obj.Destroyed = true;
            if (obj is not GameObject go) return;
            GameObject.Live.Remove(go);
            foreach (var c in go.Components) c.Destroyed = true;
            foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
        }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.ToArray().Where(g => includeInactive || g.activeSelf).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            // Awake runs here even on an inactive GameObject; Unity holds it back until the object
            // is first activated.
            c.Awake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Unity calls it when the component is added.</summary>
        protected internal virtual void Awake() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        /// <summary>The world position; a child does not move with its parent here.</summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new(1, 1, 1);
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent => _parent;

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the world position never changes; in Unity, false
            // keeps the local position instead.
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
    }
}
