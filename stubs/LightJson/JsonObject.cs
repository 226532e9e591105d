// Replacement for LightJson's JsonObject: keys in insertion order, compact JSON text.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace LightJson
{
    public class JsonObject : IEnumerable<KeyValuePair<string, JsonValue>>
    {
        private readonly List<KeyValuePair<string, JsonValue>> properties = new List<KeyValuePair<string, JsonValue>>();

        /// <summary>
        /// A repeated key is kept as a second entry and written twice, whereas LightJson's
        /// JsonObject holds its properties in a dictionary and throws on a duplicate key.
        /// </summary>
        public JsonObject Add(string key, JsonValue value)
        {
            properties.Add(new KeyValuePair<string, JsonValue>(key, value));
            return this;
        }

        public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() => properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Write(StringBuilder builder)
        {
            builder.Append('{');
            for (int i = 0; i < properties.Count; i++)
            {
                if (i > 0)
                    builder.Append(',');
                JsonValue.WriteString(builder, properties[i].Key);
                builder.Append(':');
                properties[i].Value.Write(builder);
            }
            builder.Append('}');
        }

        public override string ToString() => ((JsonValue)this).ToString();
    }
}
