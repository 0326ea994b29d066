using System;

namespace MELSALIO.SCADA.OPC.DaServer
{
    internal abstract class OpcLikeFilterOperation
    {
        /// <summary>
        /// Compares the string to a pattern.
        ///	* = any text
        ///	? = any single character
        ///	# = any single digit (0-9)
        /// [] = any of the characters specified
        /// [!] = none of the characters specified
        /// </summary>
        public static bool Match(string target, string pattern, bool caseSensitive)
        {
            // An empty or null pattern matches everything, including a null or empty target, so
            // this check must stay ahead of the target check.
            if ((pattern == null) || (pattern.Length == 0))
                return true;

            // A null or empty target never matches a non-empty pattern, even one that is only "*".
            if ((target == null) || (target.Length == 0))
                return false;

            if (caseSensitive)
            {
                if (target == pattern)
                    return true;
            }
            else
            {
				// Exact equality short-cuts the scan; the case-insensitive form lowers both sides,
				// while the scan below upper-cases each character through ConvertCase.
				if (target.ToLower() == pattern.ToLower())
					return true;
			}

            int patternIndex = 0;
            var source = 0;

            while ((source < target.Length) && (patternIndex < pattern.Length))
            {
                // The pattern index is advanced before the switch, so each case sees patternIndex
                // already pointing past the current pattern character.
                var destination = ConvertCase(pattern[patternIndex++], caseSensitive);

                if (patternIndex > pattern.Length)
                    return source >= target.Length; // If last character in the pattern then match. If not return no match. 

                switch (destination)
                {
                    case '*':
                        while ((source < target.Length))
                        {
                            // Each suffix of the target is tried against the rest of the pattern;
                            // for "A*C" against "ABC" the suffixes "BC" and then "C" are tried,
                            // and "C" matches.
                            if (Match(target.Substring(source++), pattern.Substring(patternIndex), caseSensitive))
                                return true;
                        }

                        // No suffix matched, so the rest of the pattern must match the empty rest
                        // of the target.
                        return Match(target.Substring(source), pattern.Substring(patternIndex), caseSensitive);

                    case '?':
                        if (source >= target.Length)
                        {
                            return false;
                        }

                        // When '?' is the last pattern character, at most one target character may
                        // remain beyond the current one.
                        if ((patternIndex >= pattern.Length) && (source < target.Length - 1))
                        {
                            return false;
                        }

                        source++;
                        continue;

                    case '[':
                        // The target character is consumed before the class is read, so one
                        // bracket expression always consumes exactly one target character.
                        var t = ConvertCase(target[source++], caseSensitive);
                        if (source > target.Length)
                        {
                            return false;
                        }

                        var prev = '\0';

                        // A class that the pattern ends before closing matches nothing.
                        if (patternIndex >= pattern.Length)
                        {
                            return false;
                        }

                        // If the next character is ! then we actually need [^
                        if (pattern[patternIndex] == '!')
                        {
                            // The first read takes the '!' and the second takes the first
                            // character of the class list.
                            destination = ConvertCase(pattern[patternIndex++], caseSensitive);

                            if (patternIndex >= pattern.Length)
                            {
                                return false;
                            }

                            destination = ConvertCase(pattern[patternIndex++], caseSensitive);

                            while (patternIndex < pattern.Length)
                            {
                                if (destination == ']')
                                    break;

                                // Check for range of characters
                                if (destination == '-')
                                {
                                    destination = ConvertCase(pattern[patternIndex], caseSensitive);

                                    // Invalid if no end range, or - is at end of string
                                    if ((patternIndex > pattern.Length) || (destination == ']'))
                                    {
                                        return false;
                                    }

                                    // A range is tested as prev..end, where prev is the character
                                    // read just before '-'; for "[!a-c]" the target 'B' falls
                                    // within 'A'..'C' when case is ignored, so the match is
                                    // rejected.
                                    if ((t >= prev) && (t <= destination))
                                    {
                                        return false;
                                    }
                                }

                                prev = destination;

                                // Check for case sensitive compare
                                if (t == destination)
                                {
                                    return false;
                                }

                                destination = ConvertCase(pattern[patternIndex++], caseSensitive);
                            }

                            break;
                        }

                        // This is the positive form: the loop breaks on the first hit and returns
                        // false when ']' is reached with no hit.
                        destination = ConvertCase(pattern[patternIndex++], caseSensitive);

                        while (patternIndex < pattern.Length)
                        {
                            if (destination == ']')
                            {
                                return false; // We didn't match any of the characters in the list
                            }

                            // Check for range of characters
                            if (destination == '-')
                            {
                                destination = ConvertCase(pattern[patternIndex], caseSensitive);

                                // Invalid if no end range, or - is at end of string
                                if ((patternIndex > pattern.Length) || (destination == ']'))
                                {
                                    return false;
                                }

                                if ((t >= prev) && (t <= destination))
                                {
                                    break;
                                }
                            }

                            prev = destination;

                            // Check for case sensitive compare
                            if (t == destination)
                            {
                                break;
                            }

                            destination = ConvertCase(pattern[patternIndex++], caseSensitive);
                        }

                        // A class that ends the pattern ran out at its ']' without a match.
                        if (patternIndex >= pattern.Length && destination == ']')
                        {
                            return false;
                        }

                        // The rest of the bracket expression, up to its closing ']', is skipped so
                        // that matching resumes after the class.
                        while (patternIndex < pattern.Length)
                        {
                            destination = pattern[patternIndex++];

                            if (patternIndex >= pattern.Length)
                            {
                                continue;
                            }

                            if (destination == ']')
                            {
                                break;
                            }
                        }

                        // Our search was successful
                        continue;

                    case '#':
                        {
                            // '#' accepts any character for which Char.IsDigit is true, which
                            // includes non-ASCII digits as well as 0-9.
                            var tt = target[source++];
                            if (Char.IsDigit(tt))
                            {
                                continue;
                            }

                            return false;
                        }

                    default:
                        var s = ConvertCase(target[source++], caseSensitive); 
                        
                        if (s != destination)
                        {
                            return false;
                        }

                        // The same trailing-length check as for '?', applied to literal characters
                        // that end the pattern.
                        if ((patternIndex >= pattern.Length) && (source < target.Length - 1))
                        {
                            return false;
                        }
                        
                        continue;
                }

                continue;
            }

            // The target matches when it runs out with the pattern; pattern characters left over
            // must all be '*'.
            return source >= target.Length && pattern.Substring(patternIndex).TrimStart('*').Length == 0;
        }

        private static char ConvertCase(char c, bool caseSensitive)
        {
            // When case is ignored, characters are upper-cased with the current culture.
            return caseSensitive ? c : Char.ToUpper(c);
        }
    }
}
