// Replacement for LightJson's JsonValue (no registry serves LightJson): a JSON value with the
// implicit conversions the game's code uses, written as compact JSON text.
using System.Globalization;
using System.Text;

namespace LightJson
{
    public readonly struct JsonValue
    {
        private readonly object value;

        private JsonValue(object value)
        {
            this.value = value;
        }

        public static implicit operator JsonValue(string value) => new JsonValue(value);
        public static implicit operator JsonValue(double value) => new JsonValue(value);
        public static implicit operator JsonValue(int value) => new JsonValue((double)value);
        public static implicit operator JsonValue(bool value) => new JsonValue(value);
        public static implicit operator JsonValue(JsonObject value) => new JsonValue(value);
        public static implicit operator JsonValue(JsonArray value) => new JsonValue(value);

        public override string ToString()
        {
            var builder = new StringBuilder();
            Write(builder);
            return builder.ToString();
        }

        internal void Write(StringBuilder builder)
        {
            switch (value)
            {
                case null:
                    builder.Append("null");
                    break;
                case bool b:
                    builder.Append(b ? "true" : "false");
                    break;
                case double d:
                    // NaN and the infinities are written as null here, whereas LightJson's writer
                    // throws a serialization exception for them.
                    builder.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null");
                    break;
                case string s:
                    WriteString(builder, s);
                    break;
                case JsonObject o:
                    o.Write(builder);
                    break;
                case JsonArray a:
                    a.Write(builder);
                    break;
            }
        }

        internal static void WriteString(StringBuilder builder, string s)
        {
            builder.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
