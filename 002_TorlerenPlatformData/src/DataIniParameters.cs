/*
 * Holds a fixed table of typed INI parameters, each known by a group and a name, and looks them up
 * case-insensitively. Callers read values through typed getters that report failure with an out
 * error code instead of throwing. They change values by calling SetIniParameterAsInt or
 * SetIniParameterAsString on the parameter that GetParam returns, which also reports whether the
 * value changed. Copy moves values from another instance position by position. This works because
 * every instance builds the same table in the same order in its field initializer.
 */
using System;

namespace Torleren.Platform.Data
{
    /// <summary>
    /// DataIniParameters - storage for INI file parameters, which control DataConfig behavior
    /// </summary>
    public class DataIniParameters
    {
        /// <summary>
        /// Return codes used throughout: OK (0) for success, ERR (1) for a missing parameter or a
        /// type that cannot serve the request, and WRONGARG (2) for a null source or a source
        /// parameter of a different type.
        /// </summary>
        private const int OK = 0;
        private const int ERR = 1;
        private const int WRONGARG = 2;

        public const string GROUP_SQL = "SQL";
        public const string PARAM_TEXT_COL_WIDTH = "TextColWidth";
        /// <summary>
        /// Group and parameter names that match entries in the table below; for example
        /// GetAsInt(GROUP_SQL, PARAM_TEXT_COL_WIDTH, out err) yields 255 until the value is
        /// changed.
        /// </summary>
        public const string PARAM_DEFAULT_TIMESTAMP_FORMAT = "DefaultTimestampFormat";

        /// <summary>
        /// Base for one parameter: it carries only the group and name identity and declares typed
        /// access, while the value itself lives in DataIniParamWithValue&lt;T&gt;.
        /// </summary>
        public abstract class DataIniParam
        {
            private string _group = "";
            public DataIniParam(string group, string name) 
            { 
                Group = group; 
                Name = name; 
            }
            
            public string Group
            {
                get { return _group; }
                set { _group = value; }
            }
            
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }
            
            private string _name = "";
            public abstract int Copy(DataIniParam source);
            
            public abstract DataIniParam CreateCopy();
            
            public abstract string GetAsString(out int error);
            
            public abstract int GetAsInt(out int error);
            
            public abstract bool GetAsBool(out int error);
            
            /// <summary>
            /// Int parameters take nValue as is, and bool parameters map any nonzero value to true
            /// (5 becomes true, 0 becomes false). Any other type, such as a string parameter, gets
            /// ERR with bChanged set to false. bChanged is assigned on every path, so callers can
            /// read it whatever code is returned.
            /// </summary>
            public int SetIniParameterAsInt(int nValue, ref bool bChanged)
            {
                if (this is DataIniParamWithValue<int>)
                {
                    if ((this as DataIniParamWithValue<int>).Value != nValue)
                    {
                        (this as DataIniParamWithValue<int>).Value = nValue;
                        bChanged = true;
                    }
                    else
                    {
                        bChanged = false;
                    }
                    return OK;
                }
                else if (this is DataIniParamWithValue<bool>)
                {
                    bool bValue = false;

                    if (nValue == 0)			// FALSE
                        bValue = false;
                    else						// TRUE
                        bValue = true;

                    if ((this as DataIniParamWithValue<bool>).Value != bValue)
                    {
                        (this as DataIniParamWithValue<bool>).Value = bValue;
                        bChanged = true;
                    }
                    else
                    {
                        bChanged = false;
                    }
                    return OK;
                }
                else
                {
                    bChanged = false;
                    return ERR;
                }
            }
            /// <summary>
            /// Only string parameters are accepted, and != compares string contents, so a null
            /// value compared with "" counts as a change.
            /// </summary>
            public int SetIniParameterAsString(string sValue, ref bool bChanged)
            {
                if (this is DataIniParamWithValue<string>)
                {
                    if ((this as DataIniParamWithValue<string>).Value != sValue)
                    {
                        (this as DataIniParamWithValue<string>).Value = sValue;
                        bChanged = true;
                    }
                    else
                    {
                        bChanged = false;
                    }
                    return OK;
                }
                else
                {
                    bChanged = false;
                    return ERR;
                }
            }
        }

        /// <summary>
        /// Here ValueType is the type parameter name and hides System.ValueType inside this class.
        /// It is bound to int, bool or string in the table below.
        /// </summary>
        public class DataIniParamWithValue<ValueType> : DataIniParam
        {
            public DataIniParamWithValue(string group, string name) : base(group, name) { }
            
            public DataIniParamWithValue(string group, string name, ValueType value) : base(group, name) 
            {
                Value = value;
            }

            /// <summary>
            /// Only the exact same closed type is accepted, so an int parameter will not copy from
            /// a bool one. A null source also fails the is test. In both cases WRONGARG is returned
            /// and Value is left untouched.
            /// </summary>
            public override int Copy(DataIniParam source)
            {
                if (!(source is DataIniParamWithValue<ValueType>))
                {
                    return WRONGARG;
                }
                else
                {
                    Value = (source as DataIniParamWithValue<ValueType>).Value;
                    return OK;
                }
            }
            
            /// <summary>
            /// The new object has the same group, name and value. For a string value, both objects
            /// hold the same string reference.
            /// </summary>
            public override DataIniParam CreateCopy()
            {
                return new DataIniParamWithValue<ValueType>(Group, Name, Value);
            }
            
            /// <summary>
            /// A null Value, which is possible for a string parameter, throws inside ToString and
            /// is turned into ERR with an empty result.
            /// </summary>
            public override string GetAsString(out int error)
            {
                try
                {
                    error = OK;
                    return Value.ToString();
                }
                catch
                {
                    error = ERR;
                    return "";
                }
            }
            
            /// <summary>
            /// Succeeds only when Value is an int. The value is formatted and then parsed back, and
            /// the error set by GetAsString is overwritten on every path. A bool or string
            /// parameter returns 0 with ERR.
            /// </summary>
            public override int GetAsInt(out int error)
            {
                try
                {
                    string value = GetAsString(out error);

                    if (Value is int)
                    {
                        error = OK;
                        return int.Parse(value);
                    }
                }
                catch
                {
                }

                error = ERR;
                return 0;
            }
            /// <summary>
            /// Mirrors GetAsInt for bools: bool.ToString gives "True" or "False", which bool.Parse
            /// accepts. Non-bool parameters return false with ERR.
            /// </summary>
            public override bool GetAsBool(out int error)
            {
                try
                {
                    string value = GetAsString(out error);

                    if (Value is bool)
                    {
                        error = OK;
                        return bool.Parse(value);
                    }
                }
                catch
                {
                }

                error = ERR;
                return false;
            }

            /// <summary>
            /// Parameters built with the two-argument constructor start at default(ValueType): 0,
            /// false, or null for string.
            /// </summary>
            private ValueType _value = default(ValueType);
            public ValueType Value
            {
                get { return _value; }
                set { _value = value; }
            }
        }

        /**
         * Definition of all SQL parameters
         */
        DataIniParam[] _params = new DataIniParam[] {
            // SQL level
            new DataIniParamWithValue<int>("SQL", "QueryTimeout" ,-1),
            new DataIniParamWithValue<int>("SQL", "ConnectionTimeout" ,-1),
            new DataIniParamWithValue<int>("SQL", "TextColWidth" ,255),
            new DataIniParamWithValue<bool>("SQL", "AllowForegroundSQL", false),
            
            // Device level
            new DataIniParamWithValue<bool>("Device", "SQLConnectOnStartup" ,false),
            new DataIniParamWithValue<bool>("Device", "SQLSelect" ,true), 
            
            // Installation-wide stuff
            new DataIniParamWithValue<bool>("SQL", "BodgyConnect", false), 
            new DataIniParamWithValue<bool>("SQL", "BodgyInsert" ,false),
            new DataIniParamWithValue<int>("SQL", "MaxConnections" ,10),
            new DataIniParamWithValue<int>("SQL", "MaxRecordsets" ,30),

            new DataIniParamWithValue<string>("SQL", "DefaultTimestampFormat" ,"s"),

            // Datasource
            new DataIniParamWithValue<string>("SQL", "WinStartBug" ,""),
        };

        /// <summary>
        /// Find in the list of params the one whose group and name match
        /// </summary>
        public DataIniParam GetParam(string group, string name)
        {
            // Null arguments find nothing. Matching ignores case, so ("sql", "textcolwidth") finds
            // the TextColWidth entry. The first matching entry wins, and null entries are skipped.
            if (group == null || name == null) return null;

            for (int i = 0; i < _params.Length; i++)
            {
                DataIniParam param = _params[i];
                if (param != null && string.Compare(param.Group, group, true) == 0 && string.Compare(param.Name, name, true) == 0)
                    return param;
            }

            return null;
        }

        /// <summary>
        /// Copy values in the givne parameters into the current object
        /// </summary>
        public int Copy(DataIniParameters source)
        {
            // A null source is rejected before any value changes.
            if (source == null)
            {
                return WRONGARG;
            }

            // Parameters are paired by index, not by name, and each parameter's own Copy result is
            // not checked. A type mismatch at one index leaves that value as it was, and the
            // method still returns OK.
            for (int i = 0; i < _params.Length; i++)
            {
                GetParam(i).Copy(source.GetParam(i));
            }

            return OK;
        }

        /// <summary>
        /// If the parameter value is the wrong type, error is set to 1 and a "" string is returned
        /// Otherwise error is set to 0.
        /// </summary>
        public string GetAsString(string group, string name, out int error)
        {
            // A missing group or name gives ERR and "". For a parameter that is found, the error
            // comes from the parameter's own GetAsString.
            if (GetParam(group, name) != null)
            {
                return GetParam(group, name).GetAsString(out error);
            }
            else
            {
                error = ERR;
                return "";
            }
        }

        /// <summary>
        /// If the parameter value is the wrong type, error is set to 1 and 0 is returned
        /// Otherwise error is set to 0.
        /// </summary>
        public int GetAsInt(string group, string name, out int error)
        {
            // A missing parameter and an int parameter whose value is 0 both return 0, so only the
            // error code tells them apart.
            if (GetParam(group, name) != null)
            {
                return GetParam(group, name).GetAsInt(out error);
            }
            else
            {
                error = ERR;
                return 0;
            }
        }

        /// <summary>
        /// If the parameter value is the wrong type, error is set to 1 and false is returned
        /// Otherwise error is set to 0.
        /// </summary>
        public bool GetAsBool(string group, string name, out int error)
        {
            // A missing parameter gives ERR and false, and a non-bool parameter gives the same
            // result through its own GetAsBool.
            if (GetParam(group, name) != null)
            {
                return GetParam(group, name).GetAsBool(out error);
            }
            else
            {
                error = ERR;
                return false;
            }
        }

        /// <summary>
        /// Index-based lookup used by Copy. Out-of-range indexes return null instead of throwing.
        /// </summary>
        private DataIniParam GetParam(int index)
        {
            if (index < 0 || index >= _params.Length)
                return null;
            else
                return _params[index];
        }
    }
}
