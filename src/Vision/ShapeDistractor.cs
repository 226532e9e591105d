/*
 * Shows a randomly chosen shape sprite on a child image, rotated to a random angle, with the sign
 * of its contrast set by a random polarity. _Initialize picks a shape id from the group matching
 * the subtype, which needs ShapeAssetManager loaded. It then copies the material and flips a coin
 * for polarity. _SetFeatures sets contrast and a random orientation, ignoring the orientation
 * argument. Contrast is multiplied by the polarity on both write and read. The getter therefore
 * returns the value given, while the material holds the negated value for negative polarity.
 * Dither, offset and spatial frequency read as NaN.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Vision
{
    public class ShapeDistractor : Distractor
    {
        /// <summary>
        /// This child image is what the GetImage override returns.
        /// </summary>
        [SerializeField] private Image childImage;
        [SerializeField] private RectTransform childTransform;

        // store orientation feature
        private float _orientation;

        // variable to store DistractorType
        private DistractorType _type = DistractorType.MAX;

        // The shape of the distractor
        private int _shapeNum;

        private bool _positivePolarity = true;

        public override DistractorType DistractorType
        {
            get { return _type; }
        }

        // overridden to set the distractor subtype
        protected override void _Initialize(DistractorType subtype)
        {
            switch (subtype)
            {
                case DistractorType.Shape_All:
                    _type = subtype;
                    // Shape_All draws from every group, including C.
                    _shapeNum = ShapeAssetManager.GetRandomSpriteId();
                    break;

                case DistractorType.Shape_A:
                    _type = subtype;
                    _shapeNum = ShapeAssetManager.GetRandomSpriteAId();
                    break;

                case DistractorType.Shape_B:
                    _type = subtype;
                    _shapeNum = ShapeAssetManager.GetRandomSpriteBId();
                    break;

                default:
                    throw new ArgumentException(string.Format("Unexpected subtype: {0}", subtype));
            }

            // Set the Shape of this distractor
            Image.sprite = ShapeAssetManager.GetSprite(_shapeNum);

            // Ensures this distractor actually has its own material instance we can alter
            Image.material = Instantiate(Image.material);

            // Generate random polarity
            _positivePolarity = (UnityEngine.Random.value > 0.5f);
        }

        protected override Image GetImage()
        {
            return childImage;
        }

        // Set feature levels
        protected override void _SetFeatures(float dither,
                                             float contrast,
                                             float orientation,
                                             float offset,
                                             float spatialFrequency)
        {
            Contrast = contrast;

            // A random value in [0,1] maps to 0–360 degrees. The orientation argument is not used.
            Orientation = UnityEngine.Random.value;
        }

        private float PolarityMultiplier
        {
            // With contrast 0.4 and negative polarity, the material stores -0.4, and the getter
            // returns -1 × -0.4 = 0.4.
            get { return _positivePolarity ? 1f : -1f; }
        }

        // returns a distractor's contrast level
        public override float Contrast
        {
            get { return PolarityMultiplier * Image.material.GetFloat(MaterialKeys.Contrast); }
            set { Image.material.SetFloat(MaterialKeys.Contrast, PolarityMultiplier * value); }
        }

        // returns a distractor's orientation level
        public override float Orientation
        {
            get { return _orientation; }

            // sets the_orientation stimuli's rotation level based on the given value
            set
            {
                _orientation = value;
                // Rotation is about the z axis, so 0.25 gives 90 degrees. Only the child is
                // turned.
                childTransform.localRotation = Quaternion.Euler(0, 0, 360f * _orientation);
            }
        }

        public override float Dither
        {
            get { return float.NaN; }
            set { }
        }

        public override float Offset
        {
            get { return float.NaN; }
            set { }
        }

        public override float SpatialFrequency
        {
            get { return float.NaN; }
            set { }
        }

        // Factory Log Function
        public override void LogSpawn(SpawnLog log, int block, int trial)
        {
            // Contrast is logged as the value that was set, before the polarity sign, so the
            // polarity flag and shape id are logged beside it.
            log.LogSpawnedShape(Id, block, trial, RectTransform.position.x, RectTransform.position.y, Contrast, Orientation, _positivePolarity, _shapeNum);
        }

        public static class MaterialKeys
        {
            public const string Contrast = "_Contrast";
        }
    }
}
