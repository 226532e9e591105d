// Stand-in for UnityEngine.Object: the base of engine objects and Instantiate, which clones a
// material or a GameObject with its components and children.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        internal virtual Object CloneObject() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            T clone = (T)original.CloneObject();
            Transform cloneTransform = clone is GameObject gameObject ? gameObject.transform : (clone as Component)?.transform;
            cloneTransform?.SetParent(parent, instantiateInWorldSpace);
            return clone;
        }
    }
}
