// Stand-in for UnityEngine.Transform and RectTransform: the parent and child hierarchy, a
// position and a local rotation.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        internal IReadOnlyList<Transform> Children => children;

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Vector3 position { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored here; Unity changes the local position to keep the world
        /// position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }
}
