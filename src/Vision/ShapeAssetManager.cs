using UnityEngine;

namespace Vision
{
    public static class ShapeAssetManager
    {
        /// <summary>
        /// The layout is A sprites first, then B, then C. For example, with 4 A, 3 B and 2 C
        /// textures the array has 9 entries: A at 0–3, B at 4–6 and C at 7–8.
        /// </summary>
        private static Sprite[] shapeSprites;
        private static bool _initialized = false;

        // assets v1
        private const string assetPathA = "Distractors/ShapesA";
        private const string assetPathB = "Distractors/ShapesB";
        private const string assetPathC = "Distractors/ShapesC";

        // setup ranges
        private static int _aStart = 0;
        /// <summary>
        /// The end values are exclusive, matching the exclusive maximum of the int overload of
        /// Random.Range. In the example, _bStart is 4 and _bEnd is 7.
        /// </summary>
        private static int _aEnd = 0;
        private static int _bStart = 0;
        private static int _bEnd = 0;

        public static void LoadShapes()
        {
            // Repeat calls return at once, so the arrays are built only once.
            if (_initialized) return;

            var shapesA = Resources.LoadAll<Texture2D>(assetPathA);
            var shapesB = Resources.LoadAll<Texture2D>(assetPathB);
            var shapesC = Resources.LoadAll<Texture2D>(assetPathC);

            shapeSprites = new Sprite[shapesA.Length + shapesB.Length + shapesC.Length];

            int insert = 0;

            // shape A
            _aStart = insert;
            _aEnd = insert + shapesA.Length;
            for (int i = 0; i < shapesA.Length; ++i)
            {
                var shapeTexture = shapesA[i];
                // Each sprite crops a 50-pixel border from every side and puts its pivot at the
                // centre. A 200×200 texture gives a 100×100 sprite taken from (50,50).
                shapeSprites[insert + i] = Sprite.Create(shapeTexture, new Rect(50, 50, shapeTexture.width - 100, shapeTexture.height - 100), new Vector2(.5f, .5f));
            }
            insert += shapesA.Length;

            // shape b
            _bStart = insert;
            _bEnd = insert + shapesB.Length;
            for (int i = 0; i < shapesB.Length; ++i)
            {
                var shapeTexture = shapesB[i];
                shapeSprites[insert + i] = Sprite.Create(shapeTexture, new Rect(50, 50, shapeTexture.width - 100, shapeTexture.height - 100), new Vector2(.5f, .5f));
            }
            insert += shapesB.Length;
            
            // shape c
            for (int i = 0; i < shapesC.Length; ++i)
            {
                var shapeTexture = shapesC[i];
                shapeSprites[insert + i] = Sprite.Create(shapeTexture, new Rect(50, 50, shapeTexture.width - 100, shapeTexture.height - 100), new Vector2(.5f, .5f));
            }

            _initialized = true;
        }

        public static int GetRandomSpriteAId()
        {
            return Random.Range(_aStart, _aEnd);
        }

        public static int GetRandomSpriteBId()
        {
            return Random.Range(_bStart, _bEnd);
        }

        public static int GetRandomSpriteId()
        {
            // This range covers all three groups, including C, which has no range of its own.
            return Random.Range(0, shapeSprites.Length);
        }

        public static Sprite GetSprite(int id)
        {
            if (!_initialized)
            {
                Debug.LogError("ShapeAssetManager Uninitialized");
                return null;
            }

            if (id < 0 || id >= shapeSprites.Length)
            {
                Debug.LogError(string.Format("Invalid requested ShapeID: {0}", id));
                return null;
            }

            return shapeSprites[id];
        }
    }
}
