/*
 * Reads and writes small JSON documents by hand. A recursive-descent parser moves one shared index
 * through the text. ParseObject calls ParseValue, which switches on the first non-blank character
 * to parse an object, array, string, literal or number, advancing the index past what it consumed.
 * The Get helpers pull typed values from the resulting dictionaries without throwing, and Escape
 * goes the other way, producing a quoted literal for writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RenvaRix.Core
{
    /// <summary>
    /// Minimal JSON reader/escaper for the add-in's own small files (settings,
    /// legal acceptance, update manifest). Objects parse to
    /// <c>IDictionary&lt;string, object&gt;</c>, arrays to <c>List&lt;object&gt;</c>,
    /// numbers to double, true/false to bool, null to null.
    /// </summary>
    public static class JsonHelper
    {
        public static IDictionary<string, object> ParseObject(string json)
        {
            int i = 0;
            var v = ParseValue(json, ref i);
            SkipWs(json, ref i);
            // Any text after the root value other than whitespace is rejected.
            if (i != json.Length) throw new FormatException($"Unexpected JSON text at {i}");
            // A well-formed root that is not an object, such as an array, still throws.
            return v as IDictionary<string, object> ?? throw new FormatException("JSON root is not an object");
        }

        /// <summary>
        /// A missing key and JSON null both give null. Numbers and booleans come back as invariant
        /// text, so 2.5 reads as "2.5" and true as "True".
        /// </summary>
        public static string GetStr(IDictionary<string, object> d, string key) =>
            d != null && d.TryGetValue(key, out var v) && v != null
                ? v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture)
                : null;

        /// <summary>
        /// Gives null for a missing key or a value of another type, so callers need no exception
        /// handling.
        /// </summary>
        public static IDictionary<string, object> GetObj(IDictionary<string, object> d, string key) =>
            d != null && d.TryGetValue(key, out var v) ? v as IDictionary<string, object> : null;

        public static List<object> GetArr(IDictionary<string, object> d, string key) =>
            d != null && d.TryGetValue(key, out var v) ? v as List<object> : null;

        /// <summary>A complete JSON string literal, quotes included; <c>null</c> for null.</summary>
        public static string Escape(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        private static object ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
            char c = s[i];
            if (c == '{')
            {
                // Keys compare ordinally, so lookups are case-sensitive.
                var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; SkipWs(s, ref i);
                if (s[i] == '}') { i++; return obj; }
                while (true)
                {
                    SkipWs(s, ref i);
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key overwrites the earlier value.
                    obj[key] = ParseValue(s, ref i);
                    SkipWs(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var arr = new List<object>();
                i++; SkipWs(s, ref i);
                if (s[i] == ']') { i++; return arr; }
                while (true)
                {
                    arr.Add(ParseValue(s, ref i));
                    SkipWs(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return arr;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // A number is the longest run of sign, digit, point and exponent characters. It is
            // parsed as a double with the invariant culture, so 1e3 gives 1000.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                throw new FormatException($"Bad JSON value at {start}");
            return d;
        }

        private static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Any other escaped character, such as \/ or \", stands for itself.
                    default: sb.Append(e); break;
                }
            }
            // Steps past the closing quote.
            i++;
            return sb.ToString();
        }

        private static bool Word(string s, ref int i, string w)
        {
            // Compares ordinally at the index and advances past the word only on a match.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException($"Expected '{c}' at {i}");
            i++;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}
