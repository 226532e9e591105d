using UnityEngine;

namespace Vision
{
    public static class PerlinNoiseCreator
    {
        /// <summary>
        /// A width by height patch of grey Perlin noise as a sprite. The spatial frequency is the
        /// number of noise cells across the patch, so a lower one gives coarser noise.
        /// </summary>
        public static Sprite GetNewSprite(int width, int height, float spatialFrequency)
        {
            var texture = new Texture2D(width, height);
            // A random origin gives each patch its own noise.
            float originX = Random.value * 100f;
            float originY = Random.value * 100f;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float value = Mathf.PerlinNoise(originX + spatialFrequency * x / width, originY + spatialFrequency * y / height);
                    texture.SetPixel(x, y, new Color(value, value, value));
                }
            }
            texture.Apply();

            return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f));
        }
    }
}
