using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MasterpieceSaver
{
    // ------------------------------------------------------------------
    // Minimal JSON reader for art.json, settings.json, state.json and the
    // Met API replies. Objects become Dictionary<string, object>, arrays
    // List<object>, every number a double, true/false bool, null null.
    // Malformed input yields null.
    // ------------------------------------------------------------------
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            if (json == null) return null;
            try
            {
                var p = new Parser(json);
                object v = p.Value();
                p.SkipWs();
                // Anything after the value makes the whole text invalid.
                if (p.Pos != json.Length) return null;
                return v;
            }
            catch (FormatException) { return null; }
        }

        private class Parser
        {
            private readonly string _s;
            public int Pos;

            public Parser(string s) { _s = s; }

            public void SkipWs()
            {
                while (Pos < _s.Length && (_s[Pos] == ' ' || _s[Pos] == '\t' || _s[Pos] == '\n' || _s[Pos] == '\r')) Pos++;
            }

            private char Peek()
            {
                if (Pos >= _s.Length) throw new FormatException("unexpected end");
                return _s[Pos];
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw new FormatException("expected '" + c + "' at " + Pos);
                Pos++;
            }

            public object Value()
            {
                SkipWs();
                char c = Peek();
                if (c == '{') return Obj();
                if (c == '[') return Arr();
                if (c == '"') return Str();
                if (c == '-' || (c >= '0' && c <= '9')) return Num();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw new FormatException("unexpected '" + c + "' at " + Pos);
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0) return false;
                Pos += w.Length;
                return true;
            }

            private Dictionary<string, object> Obj()
            {
                var d = new Dictionary<string, object>();
                Expect('{');
                SkipWs();
                if (Peek() == '}') { Pos++; return d; }
                while (true)
                {
                    SkipWs();
                    string key = Str();
                    SkipWs();
                    Expect(':');
                    d[key] = Value();
                    SkipWs();
                    if (Peek() == ',') { Pos++; continue; }
                    Expect('}');
                    return d;
                }
            }

            private List<object> Arr()
            {
                var list = new List<object>();
                Expect('[');
                SkipWs();
                if (Peek() == ']') { Pos++; return list; }
                while (true)
                {
                    list.Add(Value());
                    SkipWs();
                    if (Peek() == ',') { Pos++; continue; }
                    Expect(']');
                    return list;
                }
            }

            private string Str()
            {
                Expect('"');
                var sb = new StringBuilder();
                while (true)
                {
                    char c = Peek();
                    Pos++;
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = Peek();
                    Pos++;
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out code))
                                throw new FormatException("bad \\u escape at " + Pos);
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw new FormatException("bad escape at " + Pos);
                    }
                }
            }

            private double Num()
            {
                int start = Pos;
                while (Pos < _s.Length && "+-0123456789.eE".IndexOf(_s[Pos]) >= 0) Pos++;
                double d;
                if (!double.TryParse(_s.Substring(start, Pos - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out d))
                    throw new FormatException("bad number at " + start);
                return d;
            }
        }
    }
}
