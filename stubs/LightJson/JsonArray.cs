// Replacement for LightJson's JsonArray: a list of values, compact JSON text.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace LightJson
{
    public class JsonArray : IEnumerable<JsonValue>
    {
        private readonly List<JsonValue> items = new List<JsonValue>();

        public JsonArray Add(JsonValue value)
        {
            items.Add(value);
            return this;
        }

        public IEnumerator<JsonValue> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Write(StringBuilder builder)
        {
            builder.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    builder.Append(',');
                items[i].Write(builder);
            }
            builder.Append(']');
        }

        public override string ToString() => ((JsonValue)this).ToString();
    }
}
