using UnityEngine;
using UnityEngine.UI;

namespace Vision
{
    /// <summary>
    /// A visual distractor shown during a trial. Initialize picks its subtype, SetFeatures its
    /// feature levels; each subclass decides how its features look.
    /// </summary>
    public abstract class Distractor : MonoBehaviour
    {
        public int Id { get; private set; }

        /// <summary>The image whose sprite and material show this distractor.</summary>
        public Image Image => GetImage();

        public RectTransform RectTransform => GetComponent<RectTransform>();

        public abstract DistractorType DistractorType { get; }
        public abstract float Contrast { get; set; }
        public abstract float Dither { get; set; }
        public abstract float Orientation { get; set; }
        public abstract float Offset { get; set; }
        public abstract float SpatialFrequency { get; set; }

        public void Initialize(int id, DistractorType subtype)
        {
            Id = id;
            _Initialize(subtype);
        }

        public void SetFeatures(float dither, float contrast, float orientation, float offset, float spatialFrequency)
        {
            _SetFeatures(dither, contrast, orientation, offset, spatialFrequency);
        }

        protected virtual Image GetImage()
        {
            return GetComponent<Image>();
        }

        protected abstract void _Initialize(DistractorType subtype);

        protected abstract void _SetFeatures(float dither, float contrast, float orientation, float offset, float spatialFrequency);

        public abstract void LogSpawn(SpawnLog log, int block, int trial);
    }
}
