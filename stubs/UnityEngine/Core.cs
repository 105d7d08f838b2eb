// Stand-in for the Unity engine's object model: GameObject, components, the transform hierarchy,
// Time and Random. Plain, but doing the real work: a hierarchy that Find walks and Instantiate copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Copies the object, its components (field values) and its children.
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            GameObject copy = Copy(original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            // Only the root copy's MonoBehaviours get Awake here, even when the object is
            // inactive, while Unity calls Awake on the scripts of every active object in the
            // copied hierarchy.
            copy.SendMessage("Awake");
            return copy;
        }

        static GameObject Copy(GameObject original)
        {
            var copy = new GameObject(original.name, original.activeSelf);
            foreach (Component c in original.Components)
            {
                // This is a shallow copy, so reference fields still point at the original's lists
                // and components, whereas Unity points references into the copied hierarchy at the
                // new objects.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.Components.Add(clone);
                if (clone is Transform t)
                {
                    t.Children = new List<Transform>();
                    t.parent = null;
                    copy.transform = t;
                }
            }
            foreach (Transform child in original.transform.Children)
                Copy(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Detaches the object and calls OnDestroy on its MonoBehaviours.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                // The object stays usable and its children get no OnDestroy, while Unity destroys
                // the whole hierarchy at the end of the frame; Destroy on a component does nothing
                // here.
                go.transform.SetParent(null, false);
                go.SendMessage("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public Transform transform { get; internal set; }
        public bool activeSelf { get; private set; }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
        }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        /// <summary>
        /// Only the flag changes, while Unity would also call OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
                behaviour.Call("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // Inactive children are included.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(true))).ToArray();

        // Calls the named method, private ones too, on each MonoBehaviour of the object.
        public void SendMessage(string method)
        {
            // A method that no behaviour has is skipped silently, while Unity's SendMessage by
            // default logs an error.
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToList())
                behaviour.Call(method);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    // No rotation or scale: a world position is the parent's plus the local one.
    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new List<Transform>();

        public Transform parent { get; internal set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// This is always world +Z, while Unity's follows the rotation.
        /// </summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        public void SetAsLastSibling()
        {
            parent?.Children.Remove(this);
            parent?.Children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.Children.FirstOrDefault(c => c.name == part);
                if (found == null)
                    return null;
            }
            return found;
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
        public Vector3 TransformVector(Vector3 vector) => vector;

        // A copy, so children can be destroyed while they are enumerated.
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// Only sizeDelta sets the size, while Unity's rect also stretches with the parent between
        /// anchorMin and anchorMax.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.x, r.y, 0f);
            corners[1] = p + new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = p + new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = p + new Vector3(r.x + r.width, r.y, 0f);
        }
    }

    // Moves only with the host's frames.
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        public static void Step(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public static class Random
    {
        static readonly System.Random Source = new System.Random();

        public static float value => (float)Source.NextDouble();

        // The maximum is excluded.
        public static int Range(int min, int max) => max > min ? Source.Next(min, max) : min;
    }
}
