// Part of the stand-in I/O server (see PsiServer.cs): the filter of a browse session.
//
// Syntax: terms joined with AND / OR (any case; AND binds tighter), grouped with parentheses.
// A term is field=pattern (field a name of TagBrowseField.IdLookup) or a bare pattern, which is
// matched against the tag name. In a pattern '*' is any text and '?' any one character; a
// pattern ending in ".*" also matches the text before it (equipment=Area.* matches the equipment
// Area and everything below it). An empty filter matches every tag.
namespace Torleren.Stubs.PsiServer
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using Torleren.Platform.PSI.Client;

    public abstract class TagBrowseFilter
    {
        public abstract bool Matches(Func<TagBrowseFieldId, string> fieldText);

        public static TagBrowseFilter Parse(string filter, bool ignoreCase)
        {
            var tokens = Tokenize(filter ?? string.Empty);
            if (tokens.Count == 0)
                return new All();
            int position = 0;
            var result = ParseOr(tokens, ref position, ignoreCase);
            if (position != tokens.Count)
                throw new FormatException("unexpected \"" + tokens[position] + "\" in the filter");
            return result;
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            Action flush = () => { if (current.Length != 0) { tokens.Add(current.ToString()); current.Clear(); } };
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                    flush();
                else if (c == '(' || c == ')')
                {
                    flush();
                    tokens.Add(c.ToString());
                }
                else
                    current.Append(c);
            }
            flush();
            return tokens;
        }

        private static TagBrowseFilter ParseOr(List<string> tokens, ref int position, bool ignoreCase)
        {
            var left = ParseAnd(tokens, ref position, ignoreCase);
            while (position < tokens.Count && string.Equals(tokens[position], "OR", StringComparison.OrdinalIgnoreCase))
            {
                position++;
                left = new Or(left, ParseAnd(tokens, ref position, ignoreCase));
            }
            return left;
        }

        private static TagBrowseFilter ParseAnd(List<string> tokens, ref int position, bool ignoreCase)
        {
            var left = ParseTerm(tokens, ref position, ignoreCase);
            while (position < tokens.Count && string.Equals(tokens[position], "AND", StringComparison.OrdinalIgnoreCase))
            {
                position++;
                left = new And(left, ParseTerm(tokens, ref position, ignoreCase));
            }
            return left;
        }

        private static TagBrowseFilter ParseTerm(List<string> tokens, ref int position, bool ignoreCase)
        {
            if (position >= tokens.Count)
                throw new FormatException("the filter ends too early");
            var token = tokens[position++];
            if (token == "(")
            {
                var inner = ParseOr(tokens, ref position, ignoreCase);
                if (position >= tokens.Count || tokens[position] != ")")
                    throw new FormatException("a ')' is missing in the filter");
                position++;
                return inner;
            }
            if (token == ")")
                throw new FormatException("unexpected ')' in the filter");
            int equals = token.IndexOf('=');
            if (equals < 0)
                return new Term(TagBrowseFieldId.Name, token, ignoreCase);
            TagBrowseFieldId field;
            if (!TagBrowseField.IdLookup.TryGetValue(token.Substring(0, equals), out field))
                throw new FormatException("unknown field \"" + token.Substring(0, equals) + "\"");
            return new Term(field, token.Substring(equals + 1), ignoreCase);
        }

        private class All : TagBrowseFilter
        {
            public override bool Matches(Func<TagBrowseFieldId, string> fieldText) { return true; }
        }

        private class And : TagBrowseFilter
        {
            private readonly TagBrowseFilter _a, _b;
            public And(TagBrowseFilter a, TagBrowseFilter b) { _a = a; _b = b; }
            public override bool Matches(Func<TagBrowseFieldId, string> fieldText) { return _a.Matches(fieldText) && _b.Matches(fieldText); }
        }

        private class Or : TagBrowseFilter
        {
            private readonly TagBrowseFilter _a, _b;
            public Or(TagBrowseFilter a, TagBrowseFilter b) { _a = a; _b = b; }
            public override bool Matches(Func<TagBrowseFieldId, string> fieldText) { return _a.Matches(fieldText) || _b.Matches(fieldText); }
        }

        private class Term : TagBrowseFilter
        {
            private readonly TagBrowseFieldId _field;
            private readonly Regex _pattern;

            public Term(TagBrowseFieldId field, string pattern, bool ignoreCase)
            {
                _field = field;
                string regex = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
                if (pattern.EndsWith(".*"))
                    regex = regex.Substring(0, regex.Length - @"\..*".Length) + @"(\..*)?";
                _pattern = new Regex("^" + regex + "$", ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            }

            public override bool Matches(Func<TagBrowseFieldId, string> fieldText)
            {
                return _pattern.IsMatch(fieldText(_field) ?? string.Empty);
            }
        }
    }
}
