/*
 * Pulls address-book data out of JavaScript object literals embedded in a page's HTML. Count reads
 * the AdrsNum field of entry "11" in the AdrsBookList literal. Candidates merges every adrsList
 * literal into rows keyed by numeric id, checks them against CanonAddressBook.EntryIds, and
 * returns the ids whose nm or ot text equals a given name. Both rely on the private Reader, a
 * small recursive-descent parser for JS-style literals with quoted or bare keys, capped in size
 * and nesting depth. Any parse error surfaces as an exception that each public method turns into a
 * false result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PrinterSetup
{
    internal static class CanonListIndex
    {
        internal static bool Count(string html, out int count)
        {
            count = 0;
            try
            {
                // The lazy body with Singleline spans lines and stops at the first closing brace
                // followed by optional whitespace and a semicolon, so nested objects still match
                // whole.
                var match = Regex.Match(html, "var\\s+AdrsBookList\\s*=\\s*(\\{.*?\\})\\s*;", RegexOptions.Singleline);
                if (!match.Success) return false;
                // Reader returns numbers as double, so AdrsNum 25 becomes "25" through
                // Convert.ToString and parses. A value of 2.5 becomes "2.5" and fails
                // int.TryParse.
                var top = new Reader(match.Groups[1].Value).Parse() as Dictionary<string, object>;
                if (top == null || !top.ContainsKey("11")) return false;
                var page = top["11"] as Dictionary<string, object>;
                object raw;
                return page != null && page.TryGetValue("AdrsNum", out raw) &&
                    int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out count) && count >= 0 && count <= 1000;
            }
            catch { return false; }
        }
        /// <summary>
        /// True means every row was well formed and consistent with EntryIds. The ids list is only
        /// complete when true is returned, since some false returns happen after matches were
        /// already added.
        /// </summary>
        internal static bool Candidates(string html, string name, out List<string> ids)
        {
            ids = new List<string>();
            try
            {
                var rows = new Dictionary<string, Dictionary<string, object>>();
                // Several adrsList assignments on one page are merged into one table, and an id
                // repeated across them makes Add throw.
                var matches = Regex.Matches(html, "var\\s+adrsList\\s*=\\s*(\\{.*?\\}|\\[.*?\\])\\s*;", RegexOptions.Singleline);
                if (matches.Count == 0) return false;
                foreach (Match match in matches)
                {
                    // Rows come in two shapes. An object literal keyed by id, or an array whose
                    // elements carry their own "id" field.
                    object root = new Reader(match.Groups[1].Value).Parse();
                    var objectRows = root as Dictionary<string, object>;
                    var arrayRows = root as List<object>;
                    if (objectRows != null)
                    {
                        foreach (var pair in objectRows)
                        {
                            var row = pair.Value as Dictionary<string, object>;
                            if (row == null) return false;
                            Add(rows, pair.Key, row);
                        }
                    }
                    else if (arrayRows != null)
                    {
                        foreach (var item in arrayRows)
                        {
                            var row = item as Dictionary<string, object>;
                            if (row == null || !row.ContainsKey("id")) return false;
                            // A numeric id such as 5 is parsed as 5.0 and printed as "5". A
                            // fractional id prints as "5.5", fails int parsing in Add and ends in
                            // the catch.
                            Add(rows, Convert.ToString(row["id"], CultureInfo.InvariantCulture), row);
                        }
                    }
                    else return false;
                }
                var ordered = CanonAddressBook.EntryIds(html);
                // The page's row count must equal the EntryIds count, and each listed id must have
                // a row below.
                if (rows.Count != ordered.Count) return false;
                foreach (var id in ordered)
                {
                    Dictionary<string, object> row;
                    if (!rows.TryGetValue(id, out row) || !row.ContainsKey("nm") || !(row["nm"] is string)) return false;
                    var raw = ((string)row["nm"]).Trim();
                    // Both raw and HTML-decoded forms are compared, so "A&amp;B" on the page
                    // matches a typed "A&B" as well as the literal text.
                    var decoded = WebUtility.HtmlDecode(raw).Trim();
                    // The ot field is optional, so these stay empty when it is absent.
                    var rawOtherName = "";
                    var decodedOtherName = "";
                    object other;
                    if (row.TryGetValue("ot", out other))
                    {
                        if (!(other is string)) return false;
                        rawOtherName = ((string)other).Trim();
                        decodedOtherName = WebUtility.HtmlDecode(rawOtherName).Trim();
                    }
                    // The comparison is exact and case-sensitive against name as passed, which is
                    // not trimmed here. Matches are added in EntryIds order.
                    if (raw == name || decoded == name || rawOtherName == name || decodedOtherName == name) ids.Add(id);
                }
                return true;
            }
            catch { ids.Clear(); return false; }
        }
        /// <summary>
        /// Keys are normalized through int parsing, so "007" is stored as "7", and "07" and "7"
        /// count as duplicates. Ids outside 1..1000 or repeated throw FormatException, which the
        /// caller's catch turns into false.
        /// </summary>
        private static void Add(Dictionary<string, Dictionary<string, object>> rows, string key, Dictionary<string, object> row)
        {
            int id;
            if (!int.TryParse(key, out id) || id < 1 || id > 1000 || rows.ContainsKey(id.ToString())) throw new FormatException();
            rows.Add(id.ToString(), row);
        }
        /// <summary>
        /// Single-use cursor over one literal. Parse must be called once from position zero.
        /// </summary>
        private sealed class Reader
        {
            private readonly string text;
            private int position;
            /// <summary>
            /// Input over 1 MiB is rejected before parsing.
            /// </summary>
            public Reader(string value) { if (value.Length > 1048576) throw new FormatException(); text = value; }
            private void Space() { while (position < text.Length && char.IsWhiteSpace(text[position])) position++; }
            /// <summary>
            /// Skips leading whitespace, then consumes c only if it is next.
            /// </summary>
            private bool Take(char c) { Space(); if (position < text.Length && text[position] == c) { position++; return true; } return false; }
            private void Need(char c) { if (!Take(c)) throw new FormatException(); }
            public object Parse()
            {
                var value = Value(0);
                Space();
                // Trailing non-space text after the value makes the whole literal invalid.
                if (position != text.Length) throw new FormatException();
                return value;
            }
            private object Value(int depth)
            {
                // Depth counts containers from the root, so any value more than 12 levels below it
                // is rejected, keeping recursion bounded.
                if (depth > 12) throw new FormatException();
                Space();
                if (position >= text.Length) throw new FormatException();
                char c = text[position];
                if (c == '\'' || c == '"') return String();
                if (Take('{'))
                {
                    var table = new Dictionary<string, object>();
                    if (Take('}')) return table;
                    do
                    {
                        Space();
                        // Keys may be quoted, or bare tokens such as 11 or AdrsNum.
                        string key = text[position] == '\'' || text[position] == '"' ? String() : Token();
                        Need(':');
                        // Duplicate keys are rejected rather than overwritten.
                        if (table.ContainsKey(key)) throw new FormatException();
                        table.Add(key, Value(depth + 1));
                        if (Take('}')) return table;
                        // After a comma the loop condition accepts a closing brace, so a trailing
                        // comma such as {a:1,} is allowed. The array branch below does the same.
                        Need(',');
                    } while (!Take('}'));
                    return table;
                }
                if (Take('['))
                {
                    var list = new List<object>();
                    if (Take(']')) return list;
                    do
                    {
                        list.Add(Value(depth + 1));
                        if (Take(']')) return list;
                        Need(',');
                    } while (!Take(']'));
                    return list;
                }
                // Any other bare token must be null, true, false or a number in invariant culture,
                // for example -1.5e3.
                var token = Token();
                if (token == "null") return null;
                if (token == "true") return true;
                if (token == "false") return false;
                double number;
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
                throw new FormatException();
            }
            private string Token()
            {
                Space();
                int start = position;
                while (position < text.Length && (char.IsLetterOrDigit(text[position]) || "_$.-+".IndexOf(text[position]) >= 0)) position++;
                if (start == position) throw new FormatException();
                return text.Substring(start, position - start);
            }
            private string String()
            {
                // Called with position on the opening quote. The string must close with the same
                // quote character.
                char quote = text[position++];
                var value = new StringBuilder();
                while (position < text.Length)
                {
                    char c = text[position++];
                    if (c == quote) return value.ToString();
                    if (c == '\\')
                    {
                        if (position >= text.Length) throw new FormatException();
                        char e = text[position++];
                        switch (e)
                        {
                            case 'u':
                                if (position + 4 > text.Length) throw new FormatException();
                                value.Append((char)int.Parse(text.Substring(position, 4), NumberStyles.HexNumber));
                                position += 4;
                                break;
                            case 'x':
                                if (position + 2 > text.Length) throw new FormatException();
                                // The \x escape takes exactly two hex digits.
                                value.Append((char)int.Parse(text.Substring(position, 2), NumberStyles.HexNumber));
                                position += 2;
                                break;
                            case 'n': value.Append('\n'); break;
                            case 'r': value.Append('\r'); break;
                            case 't': value.Append('\t'); break;
                            case 'b': value.Append('\b'); break;
                            case 'f': value.Append('\f'); break;
                            case '"': case '\'': case '/': case '\\': value.Append(e); break;
                            default: throw new FormatException();
                        }
                    }
                    else value.Append(c);
                    // Decoded strings over 65536 characters are rejected.
                    if (value.Length > 65536) throw new FormatException();
                }
                // Reaching the end of input without the closing quote is an error.
                throw new FormatException();
            }
        }
    }
}
