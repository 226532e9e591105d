/*
 * Shows a generated Perlin-noise sprite whose contrast is held on this distractor's own copy of
 * the material. _Initialize copies the material and accepts only the Noise and Noise_Tuning
 * subtypes. _SetFeatures then sets contrast, picks the spatial frequency (fixed at 3 for Noise,
 * the caller's value for Noise_Tuning) and rebuilds the sprite. A later change to SpatialFrequency
 * rebuilds it again, and each rebuild destroys the previous sprite and texture. Dither,
 * orientation and offset read as NaN and ignore writes.
 */
using System;
using UnityEngine;

namespace Vision
{
    public class PerlinNoiseTunedDistractor : Distractor
    {
        // variable to store DistractorType
        private DistractorType _type = DistractorType.MAX;

        // store spatial frequency feature
        private float _spatialFrequency;

        // the noise sprite made last, destroyed with its texture when the next one replaces it
        private Sprite _noiseSprite;

        public override DistractorType DistractorType
        {
            get { return _type; }
        }

        // overridden to set the distractor subtype
        protected override void _Initialize(DistractorType subtype)
        {
            // The material is copied so that setting contrast changes only this distractor, not
            // the shared asset.
            Image.material = Instantiate(Image.material);

            switch (subtype)
            {
                case DistractorType.Noise_Tuning:
                case DistractorType.Noise:
                    _type = subtype;
                    break;

                default:
                    // Any other subtype throws here, and _type keeps its MAX default.
                    throw new ArgumentException(string.Format("Unexpected subtype: {0}", subtype));
            }
        }

        // Set feature levels
        protected override void _SetFeatures(float dither,
                                             float contrast,
                                             float orientation,
                                             float offset,
                                             float spatialFrequency)
        {
            Contrast = contrast;

            // DistractorType reads _type, which is set in _Initialize, so that call must come
            // first.
            if (DistractorType == DistractorType.Noise)
            {
                // For Noise, the spatialFrequency argument is ignored.
                _spatialFrequency = 3f;
            }
            else
            {
                _spatialFrequency = spatialFrequency;
            }

            // The field is written directly rather than through the property, so the sprite is
            // rebuilt even when the frequency is unchanged.
            RegenerateImage();
        }

        // returns a distractor's contrast level
        public override float Contrast
        {
            get { return Image.material.GetFloat(MaterialKeys.Contrast); }
            set { Image.material.SetFloat(MaterialKeys.Contrast, value); }
        }

        // returns a distractor's dither level
        public override float Dither
        {
            get { return float.NaN; }
            set { }
        }

        // returns a distractor's orientation level
        public override float Orientation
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
            get { return _spatialFrequency; }
            set
            {
                // An exact float match skips the rebuild.
                if (_spatialFrequency == value) return;
                _spatialFrequency = value;
                RegenerateImage();
            }
        }

        private void RegenerateImage() 
        {
            // On the first build there is nothing to destroy. The texture is destroyed separately
            // because destroying a sprite does not free its texture.
            if (_noiseSprite != null)
            {
                Destroy(_noiseSprite.texture);
                Destroy(_noiseSprite);
            }
            // The sprite is kept in _noiseSprite and also shown on Image, so the next rebuild can
            // destroy it.
            _noiseSprite = Image.sprite = PerlinNoiseCreator.GetNewSprite(100, 100, SpatialFrequency);
        }

        // Factory Log Function
        public override void LogSpawn(SpawnLog log, int block, int trial)
        {
            log.LogSpawnedNoise(Id, block, trial, RectTransform.position.x, RectTransform.position.y, SpatialFrequency, Contrast);
        }

        public static class MaterialKeys
        {
            public const string Contrast = "_Contrast";
        }
    }
}
