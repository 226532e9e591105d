using System.Collections.Generic;
using BGC.Audio;

namespace Stimuli.Transforms
{
    /// <summary>
    /// The transforms of a stimulus, applied in order.
    /// </summary>
    public class TransformCollection
    {
        public List<TransformBase> Transforms { get; set; } = new List<TransformBase>();

        public IBGCStream Apply(IBGCStream stream)
        {
            foreach (TransformBase transform in Transforms)
            {
                stream = transform.Apply(stream);
            }
            return stream;
        }
    }
}
