// Stand-in of the Unity engine's object model (UnityEngine): objects, game objects, components,
// behaviours and transforms. Destroy takes effect at the end of the frame Engine.Step runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public static implicit operator bool(Object? o) => o is not null && !o.destroyed;
        public static void Destroy(Object o) => Engine.destroyQueue.Add(o);
        /// <summary>
        /// For a component, MemberwiseClone gives a shallow copy that still points at the
        /// original's game object and sits in no component list, while Unity copies the whole game
        /// object and returns the copy's component; no copy here gets Unity's "(Clone)" name
        /// suffix.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();
        internal virtual Object Copy() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.objects.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            Attach(component);
            Engine.Wake(this);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Hierarchy() =>
            transform.children.ToArray().SelectMany(c => c.gameObject.Hierarchy()).Prepend(this);

        /// <summary>
        /// Deactivating sends no OnDisable, and activating sends only Awake where due, while Unity
        /// sends OnDisable and OnEnable to the behaviours concerned.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake(this);
        }

        /// <summary>A copy of the whole hierarchy with copies of its components, woken once built.</summary>
        internal override Object Copy()
        {
            GameObject copy = CopyTree();
            Engine.Wake(copy);
            return copy;
        }

        private GameObject CopyTree()
        {
            var copy = (GameObject)MemberwiseClone();
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                var clone = (Component)component.Copy();
                copy.Attach(clone);
                if (clone is Transform t)
                {
                    copy.transform = t;
                    t.parent = null;
                    t.children = new List<Transform>();
                }
            }
            Engine.objects.Add(copy);
            foreach (Transform child in transform.children)
            {
                Transform clone = child.gameObject.CopyTree().transform;
                clone.parent = copy.transform;
                copy.transform.children.Add(clone);
            }
            return copy;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            cube.GetComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            return cube;
        }
    }

    public enum PrimitiveType { Cube }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled is a plain store here; Unity sends OnEnable or OnDisable when it changes
        /// on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal List<Coroutine> coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (routine.MoveNext())
                coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        internal override Object Copy()
        {
            var copy = (MonoBehaviour)MemberwiseClone();
            copy.awake = copy.started = false;
            copy.coroutines = new List<Coroutine>();
            return copy;
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        /// <summary>
        /// The setter is internal, so other code can move a transform only through SetParent, while
        /// Unity lets the parent be assigned directly.
        /// </summary>
        public Transform? parent { get; internal set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Matrix4x4 localToWorldMatrix =>
            (parent?.localToWorldMatrix ?? Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            Matrix4x4 world = localToWorldMatrix;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                Matrix4x4 local = (newParent?.worldToLocalMatrix ?? Matrix4x4.identity) * world;
                localPosition = local.GetColumn(3);
                localRotation = local.rotation;
                localScale = local.lossyScale;
            }
            Engine.Wake(gameObject);
        }

        /// <summary>Finds a descendant by a '/'-separated path of child names; null when missing.</summary>
        public Transform Find(string path)
        {
            Transform? found = this;
            foreach (string part in path.Split('/'))
                found = found?.children.FirstOrDefault(c => c.name == part);
            return found!;
        }

        public void SetAsFirstSibling()
        {
            if (parent is null) return;
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D
        {
            get => new(anchoredPosition.x, anchoredPosition.y, localPosition.z);
            set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>The parent rect's size times the anchor span, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta : sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
    }
}
