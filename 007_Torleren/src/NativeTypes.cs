// Native types of the image's native half that the managed code uses only through pointers: opaque
// here, their layout is the native half's (32-bit). The browsers reach into a browse request and a
// name/value pair array at raw offsets, and the user copies its info block by the size the native
// half reports.

/// <summary>A browse request of the native data browse server.</summary>
public struct DATA_BROWSE_SERVER { }

/// <summary>One field of a browsed record: its name and value as native strings.</summary>
public struct NAME_VALUE_PAIR { }

/// <summary>The native browse session a browser serves.</summary>
public struct ReportBrowse { }

/// <summary>The variable-length information block of a Windows user.</summary>
public struct USERINFO_VAR { }
