using BGC.Audio;
using Stimuli.Transforms;

namespace Stimuli.Sounds
{
    /// <summary>
    /// A sound built from its stimulus: each BuildStream reads the stimulus's values at that moment,
    /// then applies the stimulus's transforms in order.
    /// </summary>
    public abstract class SoundBase
    {
        private readonly TransformCollection transformCollection;

        protected SoundBase(TransformCollection transformCollection)
        {
            this.transformCollection = transformCollection;
        }

        protected abstract IBGCStream BuildBaseStream();

        public IBGCStream BuildStream()
        {
            return transformCollection.Apply(BuildBaseStream());
        }
    }
}
