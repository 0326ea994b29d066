/*
 * Declares the contract for parsing filter text against a set of described fields, plus string
 * constants naming each kind of token a filter can contain.
 */
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IFilterParser
    {
        IDictionary<string, IFieldDescriptor> Fields { get; }

        string DefaultFieldName { get; }

        /// <summary>
        /// The outcome comes back as an AlarmError, and the two out sets keep database field names
        /// apart from client field names.
        /// </summary>
        AlarmError Parse(string input, out HashSet<string> databaseFieldsUsed, out HashSet<string> clientFieldsUsed, out string output);
    }

    //Below are helper classes.

    public struct ReGroup
    {
        public const string OpenBracket = "obr";
        public const string CloseBracket = "cbr";
        public const string Field = "fld";
        public const string CompareOp = "cmp";
        public const string LogicalOp = "log";
        public const string Value = "val";
        public const string Space = "nbs";
        public const string Sort = "srt";
    }
}
