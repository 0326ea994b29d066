/*
 * Rewrites a filter string so that each field token written with a key of the Fields dictionary
 * becomes that field's descriptor name, then checks the rewritten text against a second pattern
 * built from the descriptor names. The constructor builds both regexes from the supplied fields:
 * one from the dictionary keys for reading input, and one from the descriptor names for validating
 * output. Parse first normalizes the input with the default field name and passes it to
 * ReplaceFields. It then validates the result with the name-to-type map, returning ParserError and
 * null outputs when either step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    public class AlarmClientFilterParser : IFilterParser
    {
        /// <summary>
        /// Built from the Fields dictionary keys; ReplaceFields uses it to cut the prepared input
        /// into matches and named groups.
        /// </summary>
        private Regex _legacyFilterRegex = null;
        /// <summary>
        /// Built from descriptor names, so it recognizes field tokens only after ReplaceFields has
        /// turned keys into names; Parse hands it to Validate.
        /// </summary>
        private Regex _modelFilterRegex = null;
        private IDictionary<string, TypeCode> _fieldTypes = null;

        public AlarmClientFilterParser(
            IDictionary<string, IFieldDescriptor> fields,
            string defaultFieldName
            )
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "FilterParse"),
                LoggingHelper.FormattedMethodName("AlarmClientFilterParser.AlarmClientFilterParser"),
                FormatHelper.Create(" fields.Count={0} defaultFieldName=\"{1}\"",
                    fields != null ? fields.Count : -1,
                    defaultFieldName != null ? defaultFieldName : "<null>"));

            Fields = fields;
            if (fields != null)
            {
                _fieldTypes = new Dictionary<string, TypeCode>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var kv in fields)
                {
                    // The map ignores case on descriptor name, so when several keys share one
                    // Name, only the first one enumerated supplies the TypeCode.
                    if(!_fieldTypes.ContainsKey(kv.Value.Name))
                    {
                        _fieldTypes.Add(
                            new KeyValuePair<string, TypeCode>(kv.Value.Name, kv.Value.Type));
                    }
                }
            }
            else
            {
                _fieldTypes = null;
            }
            DefaultFieldName = defaultFieldName;
            _legacyFilterRegex = ModelFilterParserHelper.InitializeFiltersRegex(Fields.Keys, ModelFilterParserHelper.FiltersRegexFormat);
            _modelFilterRegex = ModelFilterParserHelper.InitializeFiltersRegex(_fieldTypes.Keys, ModelFilterParserHelper.FiltersRegexFormat);
        }

        public IDictionary<string, IFieldDescriptor> Fields { get; private set; }
        public string DefaultFieldName { get; private set; }

        public AlarmError Parse(string input,
            out HashSet<string> databaseFieldsUsed, out HashSet<string> clientFieldsUsed,
            out string output)
        {
            AlarmError result = 0;

            // Nothing here ever fills clientFieldsUsed, so callers always receive null for it.
            clientFieldsUsed = null;

            // ReplaceFields works on this prepared string, not on the raw input, which is logged
            // only for comparison.
            string str = ModelFilterParserHelper.PrepareFilters(input, DefaultFieldName, FilterParserDefs.Separator);
 
            result = ReplaceFields(str, out databaseFieldsUsed, out output);
            // Because of the short-circuit, Validate runs only when ReplaceFields succeeded.
            if (result != 0 || !ModelFilterParserHelper.Validate(output, _modelFilterRegex, _fieldTypes))
            {
                output = null;
                databaseFieldsUsed = null;
                // An error from ReplaceFields is kept as is; ParserError is used only when
                // validation alone failed.
                result = result != 0 ? result : AlarmError.ParserError;
            }

            
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "FilterParse"),
                                    LoggingHelper.FormattedMethodName("AlarmClientFilterParser.Parse"),
                                    FormatHelper.Create(" input=\"{0}\" databaseFieldsUsed.Count={1} output=\"{2}\" str=\"{3}\" result={4}",
                                   input, databaseFieldsUsed != null ? databaseFieldsUsed.Count : -1, output != null ? output : "<null>", str, result));

            return result;
        }

        /// <summary>
        /// Output is built only from captured group values, so input text outside any regex match
        /// never reaches it. usedFields stays null until a field token is found, and output holds
        /// the partial text even when an error stops the scan.
        /// </summary>
        AlarmError ReplaceFields(string input, out HashSet<string> usedFields, out string output)
        {
            AlarmError result = 0;

            StringBuilder outputBuilder = new StringBuilder(); 
            String fieldName = null; 
            output = null;
            usedFields = null;
            MatchCollection matches = _legacyFilterRegex.Matches(input);

            foreach (Match match in matches)
            {
                // Group 0 is the whole match; counting from 0 lets the check below skip it while
                // mapping later indices to group names.
                int groupIndex = 0;
                foreach (Group group in match.Groups)
                {
                    // group.Success indicates that the group was matched in the regex
                    if (group.Success && groupIndex > 0)
                    {
                        // which group did we match?
                        var groupName = _legacyFilterRegex.GroupNameFromNumber(groupIndex);

                        switch (groupName)
                        {
                            case "fld":
                                IFieldDescriptor field;
                                // The captured token is upper-cased before lookup. For example, a
                                // token "sev" with key "SEV" whose descriptor Name is "Severity"
                                // appends "Severity" and records it in usedFields.
                                if(Fields.TryGetValue(group.Value.ToUpperInvariant(), out field))
                                {
                                    fieldName = field.Name; 
                                    outputBuilder.Append(fieldName);
                                    if(usedFields == null)
                                    {
                                        usedFields = new HashSet<string>();
                                    }
                                    usedFields.Add(fieldName);
                                }
                                else
                                {
                                    // An unknown field ends the whole scan, because the check
                                    // after the group loop breaks out of the match loop.
                                    result = AlarmError.ParserError;
                                    fieldName = null; 
                                }
                                break;
                            default:
                                outputBuilder.Append(group.Value);
                                break;
                        }
                        // Only the first successful named group of each match is used.
                        break;
                    }

                    if (result != 0)
                    {
                        break;
                    }

                    ++groupIndex;
                }

                if (result != 0)
                {
                    break;
                }
            }

            output = outputBuilder.ToString(); 

            var logConstraint = LoggingConstraint.Create(30, TraceEventType.Information, "FilterParse");
            if (logConstraint != null && logConstraint.Accepted())
            {
                // Renders the set as, for example, {Severity}{Area}, and distinguishes no set from
                // an empty one.
                string usedStr = 
                    usedFields == null ? "<null>" :
                    usedFields.Count == 0 ? "<empty>" :
                    "{" + String.Join("}{", usedFields.ToArray()) + "}"; 

                LoggingHelper.WriteLog(logConstraint,
                                LoggingHelper.FormattedMethodName("AlarmClientFilterParser.ReplaceFields"),
                                FormatHelper.Create(" input=\"{0}\" usedFields={1} output=\"{2}\" result={3}",
                               input, usedStr, output != null ? output : "<null>", result));
            }

            return result;
        }
    }
}
