// Stand-in for UnityEngine.Component and MonoBehaviour: a part of a GameObject. Awake runs when the
// component is added; Update runs once a frame while its GameObject is active (see Engine).
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Engine work a component does each frame besides its own Update.</summary>
        internal virtual void EngineTick() { }
    }
}
