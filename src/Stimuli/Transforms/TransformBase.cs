using BGC.Audio;

namespace Stimuli.Transforms
{
    /// <summary>
    /// One change applied to a sound's stream after it is built.
    /// </summary>
    public abstract class TransformBase
    {
        public abstract IBGCStream Apply(IBGCStream stream);
    }
}
