namespace RalriFen.Client
{
    using System;

    /// <summary>
    /// Indicates database access permissions.
    /// </summary>
    /// <remarks>
    /// Note that the caller requires ObjectPermissions.Configure permission in order to modify the access control list
    /// for an object.
    /// </remarks>
    [Flags]
    [System.ComponentModel.TypeConverter(typeof(ObjectPermissionsTypeConverter))]
    public enum ObjectPermissions : int
    {
        /// <summary>
        /// No permissions constraints.
        /// </summary>
        None = 0x00000000,

        /// <summary>
        /// Permission to find the object. This is required to find the object given the object name, and when performing
        /// a search for object names.
        /// </summary>
        Browse = 0x00000001,

        /// <summary>
        /// Permission to configure the object. This is required to create, modify, and delete objects.
        /// </summary>
        Configure = 0x00000002,

        /// <summary>
        /// Access permission to the database security properties of the object. This is required to change either
        /// the access control list or the owner of the object.
        /// </summary>
        Security = 0x00000004,

        /// <summary>
        /// Permission to change the security NTGroup property of the control security properties of an object. This is
        /// in addition to the other configurable permissions as set in the third tab object within the
        /// system.dbs file.
        /// </summary>
        SystemAdmin = 0x00000008,
    
        /// <summary>
        /// Permission to operate control points on the object.
        /// </summary>
        Control = 0x00000010,

        /// <summary>
        /// Permission to acknowledge alarms on the object.
        /// </summary>
        AcceptAlarms = 0x00000020,

        /// <summary>
        /// Permission to disable alarms on the object.
        /// </summary>
        DisableAlarms = 0x00000040,

        /// <summary>
        /// Control point override. Permission to enable, disable, and change override control points.
        /// </summary>
        Override = 0x00000080,

        /// <summary>
        /// Permission to enter and modify notes on the object.
        /// </summary>
        Notes = 0x00000100,

        /// <summary>
        /// Access permission to the analog, digital, and string trend data associated with an object.
        /// </summary>
        RetrieveData = 0x00000200,

        /// <summary>
        /// Permission to modify the control disable status on the object.
        /// </summary>
        DisableControl = 0x00000400,

        /// <summary>
        /// Permission to control switching to a standby alarm server.
        /// </summary>
        Promote = 0x00000800,

        /// <summary>
        /// Permission to modify read or write devices assignment on I/O servers to use a standby driver or
        /// primary driver.
        /// </summary>
        SwitchLine = 0x00001000,

        /// <summary>
        /// Permission to modify the parameters of a controlling device on the object.
        /// </summary>
        Tune = 0x00002000,

        /// <summary>
        /// Permission to diagnose the object.
        /// </summary>
        Diagnostics = 0x00004000,

        /// <summary>
        /// Permission to archive replacement historic data for a historic variable tag.
        /// </summary>
        ModifyHistoric = 0x00008000,

        /// <summary>
        /// Permission to add or modify annotations to historic data variable data.
        /// </summary>
        AnnotateHistoric = 0x00010000,

        /// <summary>
        /// Permission to validate or unvalidate historic data.
        /// </summary>
        ValidateHistoric = 0x00020000,

        /// <summary>
        /// Permission to view the alarm items assigned to or created on the object.
        /// </summary>
        ViewAlarms = 0x00040000,

        /// <summary>
        /// Permission to read data from the I/O device.
        /// </summary>
        Read = 0x00080000,

        /// <summary>
        /// Permission to request exclusive control of the I/O device.
        /// </summary>
        ExclusiveControl = 0x00100000,

        /// <summary>
        /// Permission to manage exclusive control of the I/O device.
        /// </summary>
        ManageExclusiveControl = 0x00200000,

        /// <summary>
        /// Permission to remove or clear one or more alarms on the object.
        /// </summary>
        RemoveAlarms = 0x00400000,

        /// <summary>
        /// Permission to enable or disable the device.
        /// </summary>
        EnableDisable = 0x00800000,

        /// <summary>
        /// Permission to activate the manual redirect service mode.
        /// </summary>
        ManualRedirect = 0x01000000,

        /// <summary>
        /// Permission to clear or unaccept one or more alarms on the object.
        /// </summary>
        UnacceptAlarms = 0x02000000,

        /// <summary>
        /// Permission to assign alarms to a user.
        /// </summary>
        AssignAlarms = 0x04000000,

        /// <summary>
        /// Permission to set the On/Off scan of the device.
        /// </summary>
        OnOffScan = 0x08000000,

        /// <summary>
        /// Permission to request a command be cancelled.
        /// </summary>
        CancelRequest = 0x10000000,

        /// <summary>
        /// A predefined permission set corresponding to the RalriFen Operator permission set.
        /// </summary>
        Operator = Browse | Control | AcceptAlarms | Override | Notes | RetrieveData | Promote | Tune
            | AnnotateHistoric | ViewAlarms | Read | RemoveAlarms | ManualRedirect,

        /// <summary>
        /// A predefined permission set corresponding to the RalriFen Advanced permission set.
        /// </summary>
        Advanced = Operator | DisableAlarms | DisableControl | SwitchLine | Diagnostics | ModifyHistoric
            | ValidateHistoric | ExclusiveControl | ManageExclusiveControl | EnableDisable | UnacceptAlarms
            | OnOffScan | CancelRequest,

        /// <summary>
        /// A predefined permission set corresponding to the RalriFen Engineer permission set.
        /// </summary>
        Engineer = (Advanced | Configure) & ~(ManualRedirect | UnacceptAlarms),

        /// <summary>
        /// A predefined permission set corresponding to the RalriFen Supervisor permission set.
        /// </summary>
        Full = Engineer | Security | SystemAdmin | ManualRedirect | UnacceptAlarms | AssignAlarms,
    }
}
