// Stand-in for the Unity engine: objects, components and the hierarchy, with only the members the
// scripts in src/ call (and what the player needs to build and walk the screens).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        /// <summary>
        /// Copies a whole hierarchy with its components. References between objects inside the
        /// copy point to the copy, and no list is shared with the original.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here, because a component passed in fails this cast.
            // Unity instead copies the component's whole GameObject and returns the matching
            // component of the copy.
            GameObject copy = Copy((GameObject)(Object)original, map);
            copy.name += "(Clone)";
            foreach (Object made in map.Values)
            {
                (made as Component)?.Remap(map);
            }
            return (T)(Object)copy;
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                Component made = component.CopyFor(copy);
                copy.components.Add(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.children)
            {
                Copy(child.gameObject, map).transform.SetParent(copy.transform, true);
            }
            return copy;
        }

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            // Only GameObjects can be destroyed here, because a component fails this cast. In
            // Unity, Destroy on a component removes just that component.
            PlayerLoop.destroyed.Add((GameObject)obj);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool destroyed;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            SceneManager.roots.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag is set here. Unity also calls OnEnable or OnDisable when the object's
            // active state in the hierarchy changes.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            // The engine's serializer leaves public string fields empty, not null.
            foreach (var field in typeof(T).GetFields())
            {
                if (field.FieldType == typeof(string) && !field.IsStatic && field.GetValue(component) == null)
                {
                    field.SetValue(component, "");
                }
            }
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return default(T);
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Transform child in transform.children)
            {
                child.gameObject.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal virtual Component CopyFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal virtual void Remap(Dictionary<Object, Object> map)
        {
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public Transform Find(string n)
        {
            // Matches a direct child's name only. In Unity the name may be a path such as "a/b"
            // through several levels.
            return children.Find(child => child.name == n);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent == null) SceneManager.roots.Remove(gameObject);
            else parent.children.Remove(this);
            parent = p;
            if (p == null) SceneManager.roots.Add(gameObject);
            else p.children.Add(this);
        }

        public int GetSiblingIndex()
        {
            return parent.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
        }
    }

    public class MonoBehaviour : Component
    {
        private sealed class Invocation
        {
            public string method;
            public double next;
            public double rate;
        }

        private List<Invocation> invocations = new List<Invocation>();
        internal bool started;

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            invocations.Add(new Invocation { method = methodName, next = PlayerLoop.Now + time, rate = repeatRate });
        }

        public void CancelInvoke(string methodName)
        {
            invocations.RemoveAll(invocation => invocation.method == methodName);
        }

        internal void RunDueInvokes()
        {
            foreach (Invocation invocation in invocations.ToArray())
            {
                if (PlayerLoop.Now < invocation.next || !invocations.Contains(invocation)) continue;
                invocation.next = PlayerLoop.Now + invocation.rate;
                PlayerLoop.Call(this, invocation.method);
            }
        }

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (MonoBehaviour)base.CopyFor(owner);
            copy.invocations = new List<Invocation>();
            copy.started = false;
            return copy;
        }
    }
}
