/*
 * Reads and writes JSON without any outside library. Objects map to Dictionary<string, object>,
 * arrays to List<object>, and numbers to long when the text is a plain integer in long range,
 * otherwise to double. Parsing is recursive descent: every reader takes the text and a shared
 * cursor by ref, skips whitespace, consumes its token and leaves the cursor just past it. The
 * typed getters read such trees loosely, converting between numbers, strings and bools and falling
 * back to a default. Stringify walks nested dictionaries and enumerables back into text, either
 * compact or indented two spaces per level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FeiTi.Core
{
    /// <summary>手写 JSON，zero-dep：对象是 Dictionary&lt;string, object&gt;，数组是 List&lt;object&gt;，
    /// 数字是 long 或 double。</summary>
    public static class Json
    {
        /// <summary>
        /// Accepts only a top-level object followed by nothing but whitespace. An array, a scalar
        /// or trailing text such as "{} x" throws FormatException, and a null text is read as
        /// empty, so it throws too.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            int i = 0;
            var v = Value(text ?? "", ref i) as Dictionary<string, object>;
            Ws(text, ref i);
            if (v == null || i != text.Length) throw new FormatException("JSON object expected");
            return v;
        }

        /// <summary>
        /// char.IsWhiteSpace accepts more than JSON's four whitespace characters, such as a
        /// non-breaking space.
        /// </summary>
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        /// <summary>
        /// The number in the message is the cursor index at which reading stopped.
        /// </summary>
        static Exception Bad(int i) { return new FormatException("bad JSON at " + i); }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                // Handles an empty object here, so the loop below can require a quoted key every
                // time round.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    // A repeated key overwrites the earlier value.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // A comma must be followed by another key, so a trailing comma before "}"
                    // fails the quote check and throws.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                // After this point each element goes through Value. A trailing comma before "]"
                // reaches the number scan with an empty run and throws.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Bad(i);
                }
            }
            if (c == '"') return Str(s, ref i);
            // Word matches the literal only when it starts at the cursor. "trueish" still reads as
            // true, and the caller then rejects the leftover "ish".
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Collects a run of sign, digit, dot and exponent characters. "42" gives long 42;
            // "-1.5e3" and "1e3" fail long.TryParse and give double -1500 and 1000;
            // "99999999999999999999" overflows long and becomes double 1E+20. An empty run, such
            // as a stray letter, throws at its position.
            int from = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(from, i - from);
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n)) return n;
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double f)) return f;
            throw Bad(from);
        }

        static bool Word(string s, ref int i, string w)
        {
            // CompareOrdinal returns non-zero when fewer characters remain than the word needs, so
            // a literal cut off at the end of the text is not matched.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        /// <summary>
        /// Expects the cursor on the opening quote and leaves it just past the closing quote. Raw
        /// control characters inside the string are kept as they are.
        /// </summary>
        static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw Bad(i);
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(i);
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw Bad(i);
                        // Reads exactly four hex digits as one UTF-16 unit, so a surrogate pair is
                        // rebuilt from two escapes in a row. Non-hex digits make Convert throw
                        // FormatException.
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
        }

        // ---------- 取值 ----------
        public static string Str(Dictionary<string, object> d, string key, string def = "")
        {
            // Scalars are rendered as text: a long 5 gives "5", a double 1.5 gives "1.5", and
            // bools give lowercase "true" or "false", since bool.ToString would capitalise them.
            // Lists and objects return def.
            if (d == null || !d.TryGetValue(key, out object v) || v == null) return def;
            if (v is string s) return s;
            if (v is bool b) return b ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return def;
        }

        /// <summary>
        /// Doubles are truncated toward zero, so 2.9 gives 2. Numeric strings are trimmed and
        /// parsed the same way, so " 42.7 " gives 42. Anything else returns def.
        /// </summary>
        public static long Num(Dictionary<string, object> d, string key, long def = 0)
        {
            if (d == null || !d.TryGetValue(key, out object v) || v == null) return def;
            if (v is long l) return l;
            if (v is int n) return n;
            if (v is double f) return (long)f;
            if (v is string s && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p)) return (long)p;
            return def;
        }

        /// <summary>
        /// A string goes through bool.TryParse, so "True" and " false " are accepted. A number or a
        /// null value returns def.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            if (d == null || !d.TryGetValue(key, out object v)) return def;
            if (v is bool b) return b;
            if (v is string s && bool.TryParse(s.Trim(), out bool p)) return p;
            return def;
        }

        public static List<object> Arr(Dictionary<string, object> d, string key)
        {
            // Returns null both when the key is missing and when its value is not a list.
            return d != null && d.TryGetValue(key, out object v) ? v as List<object> : null;
        }

        // ---------- 输出 ----------
        public static string Stringify(object value, bool pretty)
        {
            // pretty adds a newline and two spaces of indent per nesting level; otherwise no
            // whitespace is written at all.
            var sb = new StringBuilder();
            Write(sb, value, pretty, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v, bool pretty, int depth)
        {
            // nl starts each child one level deeper, and end puts the closing bracket back at the
            // parent's level.
            string nl = pretty ? "\n" + new string(' ', (depth + 1) * 2) : "";
            string end = pretty ? "\n" + new string(' ', depth * 2) : "";
            // The order of checks matters. Strings come before IEnumerable because a string
            // enumerates as chars, and dictionaries come before IEnumerable because they enumerate
            // as pairs. Doubles use "R" so they parse back to the same value. Other formattable
            // values, such as long or int, use the invariant culture, and anything left over is
            // written as its quoted ToString.
            if (v == null) sb.Append("null");
            else if (v is string s) Quote(sb, s);
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is IDictionary<string, object> d)
            {
                // An empty object is written as "{}" even in pretty mode, with no newline inside.
                if (d.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                bool first = true;
                foreach (var kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(nl);
                    Quote(sb, kv.Key);
                    sb.Append(pretty ? ": " : ":");
                    Write(sb, kv.Value, pretty, depth + 1);
                }
                sb.Append(end).Append('}');
            }
            else if (v is IEnumerable e)
            {
                sb.Append('[');
                bool first = true;
                foreach (var x in e)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(nl);
                    Write(sb, x, pretty, depth + 1);
                }
                // If nothing was written, first is still true, so an empty list comes out as "[]"
                // with no line break inside.
                sb.Append(first ? "" : end).Append(']');
            }
            else if (v is double || v is float) sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is IFormattable f) sb.Append(f.ToString(null, CultureInfo.InvariantCulture));
            else Quote(sb, v.ToString());
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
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
            sb.Append('"');
        }
    }
}
