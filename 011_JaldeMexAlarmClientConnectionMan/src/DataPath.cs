/*
 * Describes a field reachable under one or more tables and exposes qualified "table.field" names
 * for lookups. Name uses only the first table, NameList yields one entry per table, and HasTable
 * reports whether that first table is named. Clone copies the table list into a new list, so the
 * copy's list can change independently, and it carries Prefix across.
 */
using System;
using System.Collections.Generic;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class DataPath : IFieldDescriptor
    {
        internal List<string> CSTableNames { get; private set; }
        internal string CSFieldName { get; private set; }
        internal string Prefix { get; set; }
        /// <summary>
        /// Empty when the field name is blank. Otherwise a null or empty table entry contributes
        /// the bare field name; for example, tables {"A", ""} with field F give "A.F" and "F".
        /// </summary>
        public List<string> NameList
        {
            get
            {
                var names = new List<string>();
                if (!string.IsNullOrWhiteSpace(CSFieldName))
                {
                    foreach (var cstable in CSTableNames)
                    {
                        if (!string.IsNullOrEmpty(cstable))
                        {
                            names.Add(cstable + "." + CSFieldName);
                        }
                        else
                        {
                            names.Add(CSFieldName);
                        }
                    }
                }
                return names;
            } 
        }

        /// <summary>
        /// Returns string.Empty when there are no tables, even if a field name is set.
        /// </summary>
        public string Name
        {
            get
            {
                var cstablecount = CSTableNames.Count;
                if (cstablecount > 0)
                {
                    var firstname = CSTableNames[0];
                    if (!string.IsNullOrEmpty(firstname))
                    {
                        return firstname + "." + CSFieldName;
                    }
                    else
                    {
                        return CSFieldName;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public bool HasTable
        {
            get
            { 
                return CSTableNames.Count > 0 && !string.IsNullOrEmpty(CSTableNames[0]);
            }
        }

        public TypeCode Type { get; internal set; }

        public bool IsConfiguration { get; internal set; }

        /// <summary>
        /// Copies the entries in order into a new list, so later changes to the caller's array do
        /// not reach this path.
        /// </summary>
        internal DataPath(string[] tableNames, string fieldName, TypeCode type, bool configuration)
        {
            if (tableNames != null)
            {
                CSTableNames = new List<string>();
                foreach (var name in tableNames)
                {
                    CSTableNames.Add(name);
                }
            }
            CSFieldName = fieldName;
            Type = type;
            IsConfiguration = configuration;
        }

        /// <summary>
        /// Wraps a single table name, which may be null or empty to describe an unqualified field.
        /// </summary>
        internal DataPath(string tableName, string fieldName, TypeCode type, bool configuration)
        {
            CSTableNames = new List<string>();
            CSTableNames.Add(tableName);
            CSFieldName = fieldName;
            Type = type;
            IsConfiguration = configuration;
        }

        internal DataPath Clone()
        {
            return new DataPath(this.CSTableNames.ToArray(), this.CSFieldName,
                this.Type, this.IsConfiguration)
            { Prefix = this.Prefix };
        }
    }
}
