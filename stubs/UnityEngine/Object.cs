// Stand-in for UnityEngine.Object: the base of engine objects, Destroy, and Instantiate, which
// clones a material or a GameObject with its components and children.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        internal virtual Object CloneObject() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject();

        /// <summary>The engine frees the native memory of a texture or sprite here; the stand-in holds none.</summary>
        public static void Destroy(Object obj)
        {
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            T clone = (T)original.CloneObject();
            Transform cloneTransform = clone is GameObject gameObject ? gameObject.transform : (clone as Component)?.transform;
            cloneTransform?.SetParent(parent, instantiateInWorldSpace);
            return clone;
        }
    }
}
