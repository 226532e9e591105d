// Stand-in for UnityEngine.GameObject: components, a transform (always a RectTransform here),
// children and the active flag.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
            Engine.Attach();
        }

        public T AddComponent<T>() where T : Component, new() => AddComponent<T>(null);

        /// <summary>
        /// Adds a component as a scene loads it: its serialized fields are set from the same-named
        /// properties of serializedFields (an anonymous object) before Awake runs.
        /// </summary>
        public T AddComponent<T>(object serializedFields) where T : Component, new()
        {
            var component = new T { gameObject = this };
            foreach (var property in serializedFields?.GetType().GetProperties() ?? new PropertyInfo[0])
            {
                FieldInfo field = null;
                for (Type type = typeof(T); field == null && type != null; type = type.BaseType)
                    field = type.GetField(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                field.SetValue(component, property.GetValue(serializedFields));
            }
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.Register(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        internal override Object CloneObject()
        {
            // The clone keeps the original's name, unlike Unity, which adds "(Clone)" to the name
            // of an instantiated object.
            var clone = new GameObject(name) { activeSelf = activeSelf };
            foreach (var component in components.Where(c => !(c is Transform)))
            {
                var copy = (Component)component.CloneObject();
                copy.gameObject = clone;
                clone.components.Add(copy);
                if (copy is MonoBehaviour behaviour)
                    Engine.Register(behaviour);
            }
            foreach (var child in transform.Children.ToList())
            {
                var childClone = (GameObject)child.gameObject.CloneObject();
                childClone.transform.SetParent(clone.transform, false);
            }
            return clone;
        }
    }
}
