// Stand-ins for the engine's assets: Texture2D, Sprite, Material and Resources.LoadAll, which
// reads the PNG files shipped under the program's Resources folder (size from the PNG header).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        private readonly Color[] pixels;

        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixels set by SetPixel to the graphics
        /// card.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (rect.width <= 0 || rect.height <= 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException($"Sprite rectangle lies outside the {texture.width}x{texture.height} texture {texture.name}");
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }

    public class Material : Object
    {
        private Dictionary<string, float> floats = new Dictionary<string, float>();

        public float GetFloat(string propertyName) => floats.TryGetValue(propertyName, out float value) ? value : 0f;

        public void SetFloat(string propertyName, float value) => floats[propertyName] = value;

        internal override Object CloneObject()
        {
            var clone = (Material)MemberwiseClone();
            clone.floats = new Dictionary<string, float>(floats);
            return clone;
        }
    }

    public static class Resources
    {
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            // This stub loads only Texture2D, from PNG files in name order, and any other T gives
            // an empty array; Unity loads assets of any type T.
            if (typeof(T) != typeof(Texture2D) || !Directory.Exists(folder))
                return new T[0];
            return Directory.GetFiles(folder, "*.png").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => (T)(Object)LoadPng(f)).ToArray();
        }

        private static Texture2D LoadPng(string file)
        {
            byte[] header = new byte[24];
            using (var stream = File.OpenRead(file))
                stream.ReadExactly(header, 0, header.Length);
            int width = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            int height = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
            return new Texture2D(width, height) { name = Path.GetFileNameWithoutExtension(file) };
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}
