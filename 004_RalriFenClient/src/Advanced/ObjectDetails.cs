using System;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Encapsulates the attributes of an object status.
    /// </summary>
    public class ObjectStatusDetails
    {
        /// <summary>
        /// Value is an untyped object; callers must check its runtime type before use.
        /// </summary>
        internal ObjectStatusDetails()
        {
        }


        /// <summary>
        /// Gets the display name of the status.
        /// </summary>
        /// <value>A <see cref="String"/> containing a token which can be passed to various methods to identify this
        /// object.</value>
        public string Name { get; internal set; }


        /// <summary>
        /// Gets the value of the status.
        /// </summary>
        /// <value>An <see cref="Object"/> containing the status value.</value>
        public object Value { get; internal set; }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="QueryDetails"/>.
    /// </summary>
    public class QueryDetails
    {
        internal QueryDetails()
        {
        }


        /// <summary>
        /// Gets the display name of the query.
        /// </summary>
        /// <value>A <see cref="String"/> containing the display name of the query.</value>
        public string DisplayName { get; internal set; }


        /// <summary>
        /// Gets the title of the window.
        /// </summary>
        /// <value>A <see cref="String"/> containing the window title of the query.</value>
        public string Title { get; internal set; }


        /// <summary>
        /// Gets the query data.
        /// </summary>
        /// <value>A <see cref="String"/> containing the query data.</value>
        public string Query { get; internal set; }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="TrendDetails"/>.
    /// </summary>
    public class TrendDetails
    {
        internal TrendDetails()
        {
        }


        /// <summary>
        /// Gets the display name of the trend.
        /// </summary>
        /// <value>A <see cref="String"/> containing the display name of the trend.</value>
        public string DisplayName { get; internal set; }


        /// <summary>
        /// Gets the trend data.
        /// </summary>
        /// <value>A <see cref="String"/> containing the trend data string.</value>
        public string Specification { get; internal set; }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="MethodDetails"/>.
    /// </summary>
    public class MethodDetails
    {
        internal MethodDetails()
        {
        }


        /// <summary>
        /// Gets the name of the method.
        /// </summary>
        /// <value>A <see cref="String"/> containing a token which can be passed to various methods to identify this
        /// method.</value>
        public string Name
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the user friendly name of the method.
        /// </summary>
        /// <value>A <see cref="String"/> containing an user friendly name of the method.</value>
        public string DisplayName
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the user description of the method.
        /// </summary>
        /// <value>A <see cref="String"/> containing an user friendly description of the method.</value>
        public string Description
        {
            get;
            internal set;
        }


        /// <summary>
        /// Gets the user confirmation text of the method.
        /// </summary>
        /// <value>A <see cref="String"/> containing the confirmation text of the method.</value>
        public string ConfirmText
        {
            get;
            internal set;
        }


        /// <summary>
        /// Gets information about the parameters required when invoking this method.
        /// </summary>
        /// <value>A contains a collection of <see cref="MethodParameterDetails"/>.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<MethodParameterDetails> Parameters
        {
            get;
            internal set;
        }


       /// <summary>
        /// Gets a value which indicates whether this method returns a value when it is called.
        /// </summary>
        /// <value><c>true</c> if this method returns a value, otherwise <c>false</c>.</value>
        public bool HasReturnValue
        {
            // HasReturnValue is read from the method's flags and is separate from any parameter
            // with IsReturnValue set.
            get { return (Flags & MethodFlags.HasReturnValue) == MethodFlags.HasReturnValue; }
        }


        /// <summary>
        /// Gets the target type to invoke this method on.
        /// </summary>
        public MethodTargetType Target
        {
            get;
            internal set;
        }
        

        /// <summary>
        /// Gets the confirmation type required when invoking this method.
        /// </summary>
        /// <value><see cref="MethodConfirmType.Always"/> if this method always requires confirmation, otherwise
        /// <see cref="MethodConfirmType.Never"/> if this method never requires confirmation,
        /// otherwise <see cref="MethodConfirmType.PerUser"/> if the administrator needs to decide whether this method
        /// requires confirmation.</value>
        public MethodConfirmType ConfirmType
        {
            get
            {
                // Confirmation is read from the masked bits only. Any combination not listed,
                // including none, counts as Never.
                switch (Flags & MethodFlags.ConfirmMask)
                {
                    case MethodFlags.ConfirmUser:
                    case MethodFlags.ConfirmUserPassword:
                    case MethodFlags.ConfirmUserNotes:
                    case MethodFlags.ConfirmUserPasswordNotes:
                        return MethodConfirmType.PerUser;

                    case MethodFlags.ConfirmAlwaysPassword:
                    case MethodFlags.ConfirmAlwaysNotes:
                    case MethodFlags.ConfirmAlways:
                    case MethodFlags.ConfirmAlwaysPasswordNotes:
                        return MethodConfirmType.Always;

                    default:
                        return MethodConfirmType.Never;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this method requires a password to be supplied for confirmation when it is called.
        /// </summary>
        /// <value><see langword="true"/> if this method requires a password confirmation, otherwise <see langword="false"/>.</value>
        public bool IsConfirmedWithPassword
        {
            get
            {
                // Password and notes requirements are independent of Always/PerUser, so each
                // combination needs its own case here.
                switch (Flags & MethodFlags.ConfirmMask)
                {
                case MethodFlags.ConfirmAlwaysPassword:
                case MethodFlags.ConfirmUserPassword:
                case MethodFlags.ConfirmAlwaysPasswordNotes:
                case MethodFlags.ConfirmUserPasswordNotes:
                    return true;
                default:
                    return false;
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether the user can specify notes when invoking this method.
        /// </summary>
        /// <value><see langword="true"/> if it is possible to enter notes, otherwise <see langword="false"/>.</value>
        public bool IsConfirmedWithNotes
        {
            get
            {
                switch (Flags & MethodFlags.ConfirmMask)
                {
                case MethodFlags.ConfirmAlwaysNotes:
                case MethodFlags.ConfirmAlwaysPasswordNotes:
                case MethodFlags.ConfirmUserNotes:
                case MethodFlags.ConfirmUserPasswordNotes:
                    return true;
                default:
                    return false;
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether this method can be invoked by an end user.
        /// </summary>
        /// <value><see langword="true"/> if this method can be invoked an end user, otherwise <see langword="false"/>.</value>
        public bool IsUserMethod
        {
            get { return (Flags & MethodFlags.IsUserMethod) == MethodFlags.IsUserMethod; }
        }

        /// <summary>
        /// Gets a value indicating whether this method can invoked from an alarm context.
        /// </summary>
        /// <value><see langword="true"/> if this method can be invoked from an alarm context, otherwise <see langword="false"/>.</value>
        public bool IsAlarmMethod
        {
            get { return (Flags & MethodFlags.IsAlarmMethod) == MethodFlags.IsAlarmMethod; }
        }

        /// <summary>
        /// Gets the user flags.
        /// </summary>
        /// <value>A <see cref="MethodFlags"/> value indicating various aspects of the method.</value>
        internal MethodFlags Flags
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="LinkDetails"/>.
    /// </summary>
    public class LinkDetails
    {
        internal LinkDetails()
        {
        }


        /// <summary>
        /// Gets the display name of the link.
        /// </summary>
        /// <value>A <see cref="String"/> containing the display name of the link.</value>
        public string DisplayName { get; internal set; }


        /// <summary>
        /// Gets the details of the target object.
        /// </summary>
        /// <value>A <see cref="ObjectDetails"/> containing the details of the target object.</value>
        public ObjectDetails Details { get; internal set; }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="EnumerationDetails"/>.
    /// </summary>
    public class EnumerationDetails
    {
        internal EnumerationDetails()
        {
        }

        /// <summary>
        /// Gets the descriptions of the enumeration members.
        /// </summary>
        /// <value>A collection of enumeration member descriptions.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Descriptions { get; internal set; }


        /// <summary>
        /// Gets the values of the enumeration members.
        /// </summary>
        /// <value>A collection of enumeration member values.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<object> Values { get; internal set; }


        /// <summary>
        /// Gets a value which indicates whether this enumeration can be edited by a user.
        /// </summary>
        /// <value><see langword="true"/> if an enumerated value can be edited by a user; otherwise <see langword="false"/>.</value>
        public bool AllowEditing
        {
            // Editing and showing the value come from separate flags and can be combined freely.
            get { return (Flags & EnumerationFlags.AllowEditing) == EnumerationFlags.AllowEditing; }
        }


        /// <summary>
        /// Gets a value which indicates whether the current field value should be displayed against this enumeration controller.
        /// </summary>
        /// <value><see langword="true"/> if the current value should be displayed; otherwise <see langword="false"/>.</value>
        public bool ShowValue
        {
            get { return (Flags & EnumerationFlags.ShowValue) == EnumerationFlags.ShowValue; }
        }


        /// <summary>
        /// Gets the enumeration flags.
        /// </summary>
        /// <value>A <see cref="EnumerationFlags"/> containing the enumeration flags.</value>
        internal EnumerationFlags Flags { get; set; }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="RangeDetails"/>.
    /// </summary>
    public class RangeDetails
    {
        internal RangeDetails()
        {
        }


        /// <summary>
        /// Gets the minimum range.
        /// </summary>
        /// <value>A <see cref="Double"/> containing the minimum value.</value>
        public double Minimum { get; internal set; }


        /// <summary>
        /// Gets the maximum range.
        /// </summary>
        /// <value>A <see cref="Double"/> containing the maximum value.</value>
        public double Maximum { get; internal set; }
    }

    /// <summary>
    /// Contains information about a parameter of an <see cref="MethodDetails"/>.
    /// </summary>
    public class MethodParameterDetails
    {
        internal MethodParameterDetails()
        {
        }


        /// <summary>
        /// Gets the token allowing RalriFen to identify the parameter.
        /// </summary>
        /// <value>A <see cref="String"/> value containing the token.</value>
        public string Name { get; internal set; }



        /// <summary>
        /// Gets the user friendly display name of the parameter.
        /// </summary>
        /// <value>A <see cref="String"/> value containing the display name.</value>
        public string DisplayName { get; internal set; }



        /// <summary>
        /// Gets the user friendly description of the parameter.
        /// </summary>
        /// <value>A <see cref="String"/> value containing the description.</value>
        public string Description { get; internal set; }


        /// <summary>
        /// Gets a value indicating whether this parameter is the return value.
        /// </summary>
        /// <value><see langword="true"/> if this represents the method return value,
        /// otherwise <see langword="false"/>.</value>
        public bool IsReturnValue
        {
            get { return ((Flags & MethodParameterFlags.IsReturnValue) == MethodParameterFlags.IsReturnValue); }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is enabled.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is enabled,
        /// otherwise <see langword="false"/>.</value>
        public bool IsEnabled
        {
            // This is the inverse of a disabled bit, so a parameter with no flags set counts as
            // enabled.
            get { return ((Flags & MethodParameterFlags.IsDisabled) == 0); }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is a group which contains other parameters.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is a group of
        /// other parameters, otherwise <see langword="false"/>.</value>
        public bool IsGroup
        {
            get { return ((Flags & MethodParameterFlags.IsGroup) == MethodParameterFlags.IsGroup); }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is a file selection parameter.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is a file selection parameter;
        /// otherwise <see langword="false"/>.</value>
        public bool IsFile
        {
            // A server-file bit alone is enough for IsFile, even when the plain IsFile bit is
            // clear.
            get { return (Flags & (MethodParameterFlags.IsFile | MethodParameterFlags.IsServerFile)) != 0; }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is a file open selection parameter.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is a file selection parameter with the Open semantic;
        /// otherwise <see langword="false"/>.</value>
        public bool IsFileOpen
        {
            // Open means the file bit is set and the save bit is clear; a save bit without the
            // file bit makes neither Open nor Save true.
            get { return (Flags & (MethodParameterFlags.IsFile | MethodParameterFlags.IsFileSave)) == MethodParameterFlags.IsFile; }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is a file save selection parameter.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is a file selection parameter with the Save semantic;
        /// otherwise <see langword="false"/>.</value>
        public bool IsFileSave
        {
            // Both bits must be set; IsFileOpen and IsFileSave are therefore never both true.
            get { return (Flags & (MethodParameterFlags.IsFile | MethodParameterFlags.IsFileSave)) == (MethodParameterFlags.IsFile | MethodParameterFlags.IsFileSave); }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is a server file selection parameter.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is a file selection parameter with the Server semantic;
        /// otherwise <see langword="false"/>.</value>
        public bool IsServerFile
        {
            get { return (Flags & MethodParameterFlags.IsServerFile) == MethodParameterFlags.IsServerFile; }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter is a database reference.
        /// </summary>
        /// <value><see langword="true"/> if this parameter is a database reference;
        /// otherwise <see langword="false"/>.</value>
        public bool IsDBReference
        {
            get { return (Flags & MethodParameterFlags.IsDBReference) == MethodParameterFlags.IsDBReference; }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter uses the label as the name in the dialog for the method.
        /// </summary>
        /// <value><see langword="true"/> if this parameter uses the label as the name in the dialog for the method;
        /// otherwise <see langword="false"/>.</value>
        public bool UsesLabelAsName
        {
            get { return (Flags & MethodParameterFlags.UsesLabelAsName) == MethodParameterFlags.UsesLabelAsName; }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter holds a date only.
        /// </summary>
        /// <value><see langword="true"/> if this parameter holds a date without a time of day;
        /// otherwise <see langword="false"/>.</value>
        public bool IsDateOnly
        {
            get { return (Flags & MethodParameterFlags.IsDateOnly) == MethodParameterFlags.IsDateOnly; }
        }


        /// <summary>
        /// Gets a value indicating whether this parameter holds a time of day only.
        /// </summary>
        /// <value><see langword="true"/> if this parameter holds a time of day without a date;
        /// otherwise <see langword="false"/>.</value>
        public bool IsTimeOnly
        {
            get { return (Flags & MethodParameterFlags.IsTimeOnly) == MethodParameterFlags.IsTimeOnly; }
        }


        /// <summary>
        /// Gets the data type of this parameter.
        /// </summary>
        /// <value>A <see cref="Type"/> specifying the data type of the parameter.</value>
        public Type DataType { get; internal set; }


        /// <summary>
        /// Gets the default value to use when invoking this method if a value of this parameter is not explicitly supplied.
        /// </summary>
        /// <value>The default value for this parameter, or <see langword="null"/> to use no value.</value>
        /// <seealso cref="Format"/>
        public object DefaultValue { get; internal set; }


        /// <summary>
        /// Gets the format string used to format the <see cref="DefaultValue"/> for display.
        /// </summary>
        /// <value>A <see cref="String"/> containing the formatting hint for this parameter.</value>
        public string Format { get; internal set; }


        /// <summary>
        /// Gets an object containing the range of acceptable values for this parameter; or <see langword="null"/> if
        /// the parameter can have <i>any</i> value.
        /// </summary>
        public RangeDetails Range { get; internal set; }

        /// <summary>
        /// Gets an object containing Enumeration hints for the value of this parameter.
        /// </summary>
        public EnumerationDetails Enumeration { get; internal set; }

        /// <summary>
        /// Gets the user flags.
        /// </summary>
        /// <value>A <see cref="MethodParameterFlags"/> value indicating various aspects of this parameter.</value>
        internal MethodParameterFlags Flags { get; set; }
    }

    /// <summary>
    /// Encapsulates the attributes of a <see cref="ObjectMenuDetails"/>.
    /// </summary>
    public class ObjectMenuDetails
    {
        /// <summary>
        /// Each collection is fixed when the library builds the record; callers cannot add to it.
        /// </summary>
        internal ObjectMenuDetails()
        {
        }

        /// <summary>
        /// Gets the methods available in this object menu.
        /// </summary>
        /// <value>A collection of <see cref="MethodDetails"/>.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<MethodDetails> Methods { get; internal set; }

        /// <summary>
        /// Gets the trends available in this object menu.
        /// </summary>
        /// <value>A collection of <see cref="TrendDetails"/>.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<TrendDetails> Trends { get; internal set; }


        /// <summary>
        /// Gets the queries available in this object menu.
        /// </summary>
        /// <value>A collection of <see cref="QueryDetails"/>.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<QueryDetails> Queries { get; internal set; }


        /// <summary>
        /// Gets the links available in this object menu.
        /// </summary>
        /// <value>A collection of <see cref="LinkDetails"/>.</value>
        public System.Collections.ObjectModel.ReadOnlyCollection<LinkDetails> Links { get; internal set; }



        /// <summary>
        /// Gets the Alarm View object (a form which lets users interact with active alarms.).
        /// </summary>
        /// <value>A <see cref="ObjectDetails"/> containing information about the Alarm View object.</value>
        public ObjectDetails AlarmView { get; internal set; }

        /// <summary>
        /// Gets the Default View object.
        /// </summary>
        /// <value>A <see cref="ObjectDetails"/> containing information about the Default View object.</value>
        public ObjectDetails DefaultView { get; internal set; }


        /// <summary>
        /// Gets the Help View object.
        /// </summary>
        /// <value>A <see cref="ObjectDetails"/> containing information about the Help View object.</value>
        public ObjectDetails HelpView { get; internal set; }


        /// <summary>
        /// Gets the Template Object.
        /// </summary>
        /// <value>A <see cref="ObjectDetails"/> containing information about the Template Object.</value>
        public ObjectDetails TemplateObject { get; internal set; }



        /// <summary>
        /// Gets the Template object.
        /// </summary>
        /// <value>A <see cref="ObjectDetails"/> containing information about the Template object.</value>
        public ObjectDetails Template
        { get; internal set; }
    }

}
