/*
 * Serializes nested dictionaries, lists and scalar values into a JSON string, either compact or
 * indented. Write starts at nesting level 0 and WriteValue recurses into containers, raising the
 * level by one per layer. Indent adds whitespace only in pretty mode. WriteString quotes both keys
 * and text values, so the output stays pure ASCII.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CytaLin {
    // Minimal JSON writer for the scan payload (avoids dependencies that
    // aren't guaranteed to be present on the user's Windows: Json.NET).
    // Writes dictionaries, lists, strings, bools, ints and doubles.
    internal static class Json {
        /// <summary>
        /// Scanner.Upload calls this with pretty false, so the request body has no whitespace
        /// between tokens.
        /// </summary>
        public static string Write(object value, bool pretty) {
            var sb = new StringBuilder();
            WriteValue(sb, value, pretty, 0);
            return sb.ToString();
        }

        /// <summary>
        /// In pretty mode each item goes on its own CRLF line, with two spaces per level: an item
        /// at level 2 gets four spaces.
        /// </summary>
        private static void Indent(StringBuilder sb, bool pretty, int level) {
            if (!pretty) return;
            sb.Append("\r\n");
            sb.Append(' ', level * 2);
        }

        private static void WriteValue(StringBuilder sb, object value, bool pretty, int level) {
            if (value == null) { sb.Append("null"); return; }
            if (value is string) { WriteString(sb, (string)value); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is double) {
                // Up to three decimals with trailing zeros dropped: 2.3456 becomes 2.346, and 16.0
                // becomes 16.
                sb.Append(((double)value).ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }
            if (value is int || value is long) {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            // Only dictionaries typed exactly as string-to-object take this branch.
            var dict = value as IDictionary<string, object>;
            if (dict != null) {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in dict) {
                    if (!first) sb.Append(',');
                    first = false;
                    Indent(sb, pretty, level + 1);
                    WriteString(sb, kv.Key);
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(sb, kv.Value, pretty, level + 1);
                }
                // An empty container stays on one line as {} because first is still true here.
                if (!first) Indent(sb, pretty, level);
                sb.Append('}');
                return;
            }
            // This test must come after the string and dictionary checks, since both of those
            // types are also IEnumerable. Any other enumerable, including a dictionary whose
            // values aren't typed as object, is written as an array.
            var list = value as IEnumerable;
            if (list != null) {
                sb.Append('[');
                bool first = true;
                foreach (object o in list) {
                    if (!first) sb.Append(',');
                    first = false;
                    Indent(sb, pretty, level + 1);
                    WriteValue(sb, o, pretty, level + 1);
                }
                if (!first) Indent(sb, pretty, level);
                sb.Append(']');
                return;
            }
            // Anything else, such as float or uint, is written as its invariant-culture text in
            // quotes.
            WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
