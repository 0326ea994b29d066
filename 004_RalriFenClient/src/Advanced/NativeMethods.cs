namespace RalriFen.Client.Advanced
{
    using System;

    /// <summary>
    /// Represents the Calendar type.
    /// </summary>
    public enum CalendarType
    {
        /// <summary>
        /// Gregorian calendar system.
        /// </summary>
        Gregorian = 0,

        /// <summary>
        /// Persian Calendar system.
        /// </summary>
        Persian = 1,
    }

    /// <summary>
    /// Specifies the icons that will display in the configuration database tree.
    /// </summary>
    public enum BrowseIconType
    {
        /// <summary>
        /// Indicates the icon type is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Indicates a database object.
        /// </summary>
        DatabaseObject = 1,

        /// <summary>
        /// Indicates a branch containing objects.
        /// </summary>
        Objects = 2,

        /// <summary>
        /// Indicates a branch containing configuration database objects.
        /// </summary>
        Config = 3,

        /// <summary>
        /// Indicates an aggregate on an object.
        /// </summary>
        Aggregate = 4,

        /// <summary>
        /// Indicates a branch containing a list of search keys.
        /// </summary>
        SearchKeys = 5,

        /// <summary>
        /// Indicates a search key associated with an object.
        /// </summary>
        SearchKey = 6,

        /// <summary>
        /// Indicates a branch containing register spaces.
        /// </summary>
        RegisterSpaces = 7,

        /// <summary>
        /// Indicates a register space on an Array type database object.
        /// </summary>
        RegisterSpace = 8,

        /// <summary>
        /// Indicates an Analog, Digital, or String tag.
        /// </summary>
        Tag = 9,

        /// <summary>
        /// Indicates an item is a branch containing a list of available network domains.
        /// </summary>
        Network = 10,

        /// <summary>
        /// Indicates an item is a branch containing members of a network domain.
        /// </summary>
        Domain = 11,

        /// <summary>
        /// Indicates an item refers to a server within a network domain.
        /// </summary>
        Server = 12,

        /// <summary>
        /// Indicates an item refers to a serial port.
        /// </summary>
        SerialPort = 13,

        /// <summary>
        /// Indicates an item refers to a folder on a device.
        /// </summary>
        Folder = 14,

        /// <summary>
        /// Indicates an item references a removable drive (Floppy, removable hard drive, Flash drive, etc.)
        /// </summary>
        DriveRemovable = 15,

        /// <summary>
        /// Indicates an item references a fixed drive (Hard disk)
        /// </summary>
        DriveFixed = 16,

        /// <summary>
        /// Indicates an item references a remote drive
        /// </summary>
        DriveRemote = 17,

        /// <summary>
        /// Indicates an item references a CD-ROM drive
        /// </summary>
        DriveCdRom = 18,

        /// <summary>
        /// Indicates an item references a RAM disk
        /// </summary>
        DriveRamDisk = 19,

        /// <summary>
        /// Indicates a row in a summary display that displays the values of multiple objects.
        /// </summary>
        StatusRow = 20,

        /// <summary>
        /// Indicates a group of status rows that can be displayed as separate tabs.
        /// </summary>
        StatusGroup = 21,

        /// <summary>
        /// Indicates a list.
        /// </summary>
        List = 22,

        /// <summary>
        /// Indicates a historic variable tag.
        /// </summary>
        HistoricTag = 23,

        /// <summary>
        /// Indicates an alarm condition.
        /// </summary>
        AlarmCondition = 24,

        /// <summary>
        /// Indicates an icon that refers to a colour palette.
        /// </summary>
        ColourPalette = 25,

        /// <summary>
        /// Indicates an icon that refers to a colour palette entry.
        /// </summary>
        ColourPaletteEntry = 26,
    }

    /// <summary>
    /// Specifies the type of a browse node.
    /// </summary>
    public enum BrowseNodeType
    {
        /// <summary>
        /// Indicates the node is a branch. A branch may contain child leaf nodes.
        /// </summary>
        Branch = 0,

        /// <summary>
        /// Indicates the node is a leaf.
        /// </summary>
        Leaf = 1,
    }

    /// <summary>
    /// Indicates codes for the component object model methods invoked with the browsing framework.
    /// </summary>
    internal static class BrowseMethodCode
    {
        /// <summary>
        /// Initializes a new BrowseSession instance.
        /// </summary>
        public const int Init = 100;

        /// <summary>
        /// Returns the list of child nodes of the current node.
        /// </summary>
        public const int List = 101;

        /// <summary>
        /// Moves the current node place in the browse session.
        /// </summary>
        public const int MoveTo = 102;

        /// <summary>
        /// Returns the full name of the node.
        /// </summary>
        public const int GetFullName = 103;

        /// <summary>
        /// Returns the path of the node.
        /// </summary>
        public const int GetPath = 104;
    }
}
