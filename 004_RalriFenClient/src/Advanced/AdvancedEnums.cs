/*
 * Defines the shared vocabulary of a database client: bit-flag enums for classes, objects,
 * methods, parameters, connections and requests; Int32 code tables that number common and server
 * methods and events; and the interfaces that make up the server surface. IServer joins the
 * metadata, hierarchy, configuration, offline-object, data-source, security and area interfaces
 * into one disposable type. It adds state-change and shutdown events, polling and secure sessions.
 * Objects, areas and tags are named by ObjectId, AreaOfInterestId and int ids, and several
 * operations return non-fatal problems through out Warning arrays. Server method and event codes
 * are plain numbers grouped in blocks of a hundred, one block per area of the interfaces.
 */
using System;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Each member is its own power of two, so the permissions combine freely; for example
    /// CanCreateInGroup | CanCreateInTemplate is 5, and masking that with 4 gives back the template
    /// bit.
    /// </summary>
    [Flags]
    internal enum ClassFlags
    {
        CanCreateInGroup    = 1,
        CanCreateInInstance = 2,
        CanCreateInTemplate = 4,
        CanCreateInDocStore = 8,
        CanCreateInPermit   = 16
    }

    /// <summary>
    /// Codes are const Int32 fields rather than enum members, so they compare with plain int values
    /// without casts.
    /// </summary>
    internal static class CommonEventCode
    {
        public const Int32	Advise                  = 0x00000001;
    }

    /// <summary>
    /// Sequential codes 1 to 7 that overlap the CommonEventCode range, so Advise is 2 here but 1 as
    /// an event; a number alone does not say which table it belongs to.
    /// </summary>
    internal static class CommonMethodCode
    {
        public const Int32	SetClientDetails        = 0x00000001;
        public const Int32	Advise                  = 0x00000002;
        public const Int32	Unadvise                = 0x00000003;
        public const Int32	Poll                    = 0x00000004;
        public const Int32	InitSecureSession       = 0x00000005;
        public const Int32	StartSecureSession      = 0x00000006;
        public const Int32	EndSecureSession        = 0x00000007;
    }

    /// <summary>
    /// None is zero and stands for no options; every other member is a single bit, so
    /// CompressedLink | IncludeChecksums is 0x21.
    /// </summary>
    [Flags]
	internal enum ConnectionFlags
	{
		None                = 0x00000000,
		CompressedLink      = 0x00000001,
		ClientLicenced      = 0x00000002,
        ViewXClient         = 0x00000004,
        GetServerVersion    = 0x00000008,
        NetFxClient         = 0x00000010,
        IncludeChecksums    = 0x00000020
	}

    /// <summary>
    /// The low members are single bits, so one value can describe several features at once; for
    /// example Security | HistoricData is 3.
    /// </summary>
    [Flags]
    public enum DatabaseFeatures
    {
        None                            = 0,
        Security                        = 0x00000001,

        // Data
        HistoricData                    = 0x00000002,
        EventJournal                    = 0x00000004,
        AlarmsAndEvents                 = 0x00000008,
        HistoricValidation              = 0x00000010,
        QualityClassification           = 0x00000020,
        MultipleAlarmLimits             = 0x00000040,
        ExclusiveControl                = 0x00000100,
        MasterstationAlarmLimits        = 0x00000200,
        HistoricFiles                   = 0x00000400,
        AlarmResponse                   = 0x00000800,
        AreaOfInterest                  = 0x00001000,
        ConfigurationPermits            = 0x00002000,
        PerUserSecurity                 = 0x00004000,

        /// <summary>
        /// The literal is larger than Int32.MaxValue, so an unchecked cast is required and the
        /// resulting value is negative. It sets the sign bit plus the 0x1 bit that Security uses,
        /// so any value containing it also tests true for Security.
        /// </summary>
        DmzPermanentStandby             = unchecked((int)0x80000001)
    }

    /// <summary>
    /// Backed by a byte, so at most eight flags fit; Filtered | ShowValue is 5.
    /// </summary>
    [Flags]
    internal enum EnumerationFlags : byte
    {
        Filtered                    = 0x01,
        AllowEditing                = 0x02,
        ShowValue                   = 0x04
    }

    /// <summary>
    /// None is zero, so HasFlag(None) is true for every value; test ReturnDescriptions with a
    /// bitwise AND instead.
    /// </summary>
    [Flags]
    public enum GetObjectMenuOptions
    {
        None                        = 0x00,
        ReturnDescriptions          = 0x01
    }

    /// <summary>
    /// Create, rename, move and copy each return an AreaDetails, while DeleteArea returns nothing
    /// and reports non-fatal problems through its out warnings.
    /// </summary>
    public interface IAreaHierarchy
    {
        AreaDetails LookupArea(AreaOfInterestId areaId);
        AreaDetails FindArea(string areaName);
        AreaDetails[] ListAreas(string areaNamePattern, AreaOfInterestId parentId, bool childrenOnly);

        AreaDetails CreateArea(AreaOfInterestId parentId, string areaName);
        void DeleteArea(AreaOfInterestId areaId, bool forceDeletion, out Warning[] warnings);
        AreaDetails RenameArea(AreaOfInterestId areaId, string areaName);
        AreaDetails MoveArea(AreaOfInterestId areaId, AreaOfInterestId parentId);

        AreaDetails CopyArea(AreaOfInterestId areaId, AreaOfInterestId parentId, string areaName);
    }

    /// <summary>
    /// Extends IDisposable, so the browsers returned by GetTagBrowse and GetObjectBrowse can be
    /// released with a using block.
    /// </summary>
    public interface IBrowse : IDisposable
    {
        bool IsFlat { get; }
        bool AllowBranches { get; }
        bool AllowRoot { get; }
        BrowseNode[] List();
        /// <summary>
        /// The params array takes path segments either one by one, as in MoveTo("A", "B"), or as
        /// the string array that GetPath returns.
        /// </summary>
        void MoveTo(params string[] position);
        string GetFullName(string name);
        string[] GetPath(string fullName);
    }

    /// <summary>
    /// Tags are added as TagDetails but removed, read and written by int id. AddTags, RemoveTags
    /// and ValidateTags take params arrays, so a single tag needs no explicit array.
    /// </summary>
    public interface IDataSource
    {
        event EventHandler<TagsUpdatedEventArgs> TagsUpdated;

        void AddTags(params TagDetails[] tags);
        void RemoveTags(params int[] tagIds);
        TagDetails[] ValidateTags(params string[] tags);
        TagDetails[] ListTags();
        /// <summary>
        /// Values travel as Object, so a read needs a cast to the expected type.
        /// </summary>
        Object ReadTagValue(int tagId);
        void WriteTagValue(int tagId, Object value);
        IBrowse GetTagBrowse(ObjectId objectId, Type typeFilter, TagAccessRights rightsFilter);
    }

    public interface IDatabaseMetadata
    {
        ClassMetadata GetClass(String className);
        ClassMetadata[] GetClasses(params string[] classNames);
        ClassMetadata[] ListClasses(string baseClassName);

        Severity[] GetSeverities();

        QueryDetails[] ListQueries();
    }

    public interface IObjectConfiguration
    {
        event EventHandler<PropertyUpdateEventArgs> PropertyUpdated;

        Object GetProperty(ObjectId objectId, string propertyName);

        void SetProperty(ObjectId objectId, string propertyName, Object value);
        bool IsPropertyWritable(ObjectId objectId, string propertyName);

        /// <summary>
        /// propertyNames and values are paired by index, so both arrays must have the same length.
        /// </summary>
        void SetProperties(ObjectId objectId, string[] propertyNames, Object[] values);

        Object InvokeMethod(ObjectId objectId, string methodName, params object[] arguments);

        AggregateDetails SetAggregate(ObjectId objectId, String aggregateName, String aggregateClass);

        AccessControlList GetSecurity(ObjectId objectId);
        /// <summary>
        /// removeSecurityFromDescendants widens the call beyond the object itself; problems that do
        /// not stop the call come back in warnings.
        /// </summary>
        void SetSecurity(ObjectId objectId, AccessControlList security, bool removeSecurityFromDescendants, out Warning[] warnings);

        PropertyOverrideCollection GetPropertyOverrides(ObjectId objectId);
        void SetPropertyOverrides(ObjectId objectId, PropertyOverrideCollection propertyOverrides);

        ObjectDetails[] GetReferencesFrom(ObjectId objectId);
        ObjectDetails[] GetReferencesTo(ObjectId objectId);

        EventDetails[] GetEvents(ObjectId objectId, DateTimeOffset rangeStart, DateTimeOffset rangeEnd);
        AlarmDetails[] GetAlarms(ObjectId objectId);

        /// <summary>
        /// Pairs with UnadvisePropertyUpdates, which takes only the object id and no property
        /// names.
        /// </summary>
        void AdvisePropertyUpdates(ObjectId objectId, params string[] propertyNames);
        void UnadvisePropertyUpdates(ObjectId objectId);

        /// <summary>
        /// The caller supplies the stream, and the version and crc come back as out values.
        /// </summary>
        void GetDocumentContent(ObjectId objectId, System.IO.Stream stream, out int version, out int crc);
        /// <summary>
        /// version is passed by ref, so the caller sends the version it holds and receives whatever
        /// value is stored back. crc is out only.
        /// </summary>
        void SetDocumentContent(ObjectId objectId, System.IO.Stream stream, ref int version, bool force, out int crc);

        UserProfileDetails GetUserProfile();

        ObjectMenuDetails GetObjectMenu(ObjectId objectId, GetObjectMenuOptions options);
        MethodDetails[] GetObjectMethods(ObjectId objectId);
        MethodDetails GetObjectMethod(ObjectId objectId, string methodName);
        ObjectStatusDetails[] GetObjectStatus(ObjectId objectId);
    }

    public interface IObjectHierarchy
    {
        /// <summary>
        /// Raised for object changes once AdviseObjectUpdates has been called;
        /// UnadviseObjectUpdates takes no arguments.
        /// </summary>
        event EventHandler<ObjectUpdateEventArgs> ObjectUpdated;

        ObjectDetails LookupObject(ObjectId objectId);
        ObjectDetails FindObject(string objectName);
        
        ObjectDetails[] FindObjects(params string[] objectNames);
        ObjectDetails[] ListObjects(string className, string objectNamePattern, ObjectId parentId, bool childrenOnly);

        ObjectDetails GetTemplateObject(ObjectId objectId);

        ObjectDetails CreateObject(string className, ObjectId parentId, string objectName);
        ObjectDetails CreateInstance(ObjectId templateId, ObjectId parentId, string instanceName);

        void DeleteObject(ObjectId objectId, bool forceDeletion, out Warning[] warnings);

        ObjectDetails RenameObject(ObjectId objectId, string objectName);
        ObjectDetails MoveObject(ObjectId objectId, ObjectId parentId, out Warning[] warnings);

        ObjectDetails CopyObject(ObjectId objectId, ObjectId parentId, string objectName, out Warning[] warnings);

        ConversionDetails[] GetAvailableConversions(ObjectId objectId);
        ObjectDetails ConvertObject(ObjectId objectId, string className, out Warning[] warnings);
        void ConvertInstance(ObjectId instanceId, ObjectId templateId, bool forceConversion, out Warning[] warnings);

        void ExportConfiguration(ObjectId objectId, System.IO.Stream stream, out Warning[] warnings);
        /// <summary>
        /// The VersionNumber parameter can take one of the values listed in the tuples from
        /// GetExportVersions, each tuple pairing a version with a string.
        /// </summary>
        void ExportConfiguration(ObjectId objectId, System.IO.Stream stream, VersionNumber version, out Warning[] warnings);
        System.Collections.Generic.IList<System.Tuple<VersionNumber, string>> GetExportVersions();
        ObjectDetails ImportConfiguration(ObjectId parentId, System.IO.Stream stream, ImportOptions options, out Warning[] warnings);
        /// <summary>
        /// Differs from the overload above only by the int length that accompanies the stream.
        /// </summary>
        ObjectDetails ImportConfiguration(ObjectId parentId, System.IO.Stream stream, int length, ImportOptions options, out Warning[] warnings);

        void AdviseObjectUpdates(bool includeObjectsInTemplates, params string[] classNames);
        void UnadviseObjectUpdates();

        IBrowse GetObjectBrowse(ObjectId objectId, string className, string filterName, Object filterParam);

        ObjectDetails[] ListDocumentStores();

        Warning[] ValidateConfiguration(ObjectId objectId);
    }

    public interface IOfflineObjects
    {
        /// <summary>
        /// newObjectParents, newObjectNames and newObjectClasses are paired by index, so each new
        /// object takes one entry from each array.
        /// </summary>
        ObjectDetails[] OfflineObjectCreate(ObjectId[] existingObjects, ObjectId[] newObjectParents, string[] newObjectNames, string[] newObjectClasses);
        void OfflineObjectAssign(ObjectId[] objects, string userName);
        void OfflineObjectSetDeployState(ObjectId[] objects, bool deploy, out Warning[] warnings);
        void OfflineObjectCommit(ObjectId[] objects);
        ObjectChangeDetails[] OfflineObjectQuery(ObjectId[] objects);
    }

    public interface ISecurity
    {
        Boolean IsLoggedOn { get; }

        String UserName { get; }

        ObjectId UserObjectId { get; }

        void LogOn(String userName, String password);
        void LogOff();
        void InactivityLogOff();

        bool ValidatePassword(String password);
        bool ValidateUser(string username, string password);

        void ChangePassword(ObjectId objectId, String oldPassword, String newPassword, ChangePasswordOptions options);
        void ChangeVoicemailPin(ObjectId objectId, String oldPin, String newPin);
    }

    /// <summary>
    /// Combines eight interfaces, seven of them service areas plus IDisposable. An implementer must
    /// therefore provide every member of all of them, and a single disposable object serves as the
    /// whole client.
    /// </summary>
    public interface IServer : IDatabaseMetadata, IObjectHierarchy, IObjectConfiguration, IOfflineObjects, IDataSource, ISecurity, IAreaHierarchy, IDisposable
    {
        event EventHandler ServerShutdown;
        event EventHandler<StateChangeEventArgs> StateChanged;

        VersionNumber PeerVersion { get; }

        /// <summary>
        /// Pairs with UnadviseStateChange; StateChanged carries StateChangeEventArgs, and
        /// GetServerState reads the state directly instead.
        /// </summary>
        void AdviseStateChange();
        void UnadviseStateChange();
        ServerStateDetails GetServerState();

        void Poll();

        void StartSecureSession();
        void EndSecureSession();

        /// <summary>
        /// Because DatabaseFeatures is a flag set, one call can ask about several features at once,
        /// for example Security | HistoricData.
        /// </summary>
        bool SupportsFeatures(DatabaseFeatures features);
    }

    /// <summary>
    /// Takes a ServerAction together with input and output streams, and is sent under
    /// ServerMethodCode.DoAction (0x2710, decimal 10000).
    /// </summary>
    internal interface ITest
    {
        void DoAction(ServerAction action, System.IO.Stream inStream, System.IO.Stream outStream);
    }

    /// <summary>
    /// None and AsNew both equal zero, so a value with neither Merge nor IntoInstance reads as
    /// both, and HasFlag(AsNew) is true for every value. Merge | IntoInstance is 3.
    /// </summary>
    [Flags]
    public enum ImportOptions
    {
        None = 0,
        AsNew = 0,
        Merge = 1,
        IntoInstance = 2
    }

    /// <summary>
    /// Not a flag set: each value is a whole identifier, so OpcDaGroup (5) is not OpcDa (4)
    /// combined with Scx (1). The values are not contiguous, so they cannot be used as array
    /// indexes without gaps.
    /// </summary>
    internal enum LinkType
	{
		Scx					= 1,
		ScxBrowse			= 2,
		OpcDa				= 4,
		OpcDaGroup			= 5,
		OpcAe				= 6,
		OpcAeEventSub		= 7,
		OpcAeBrowse			= 8,
		OpcHda				= 9,
		OpcHdaBrowse		= 10,
		ScxStandby			= 12,
		ScxStandbySink		= 13,
		ScxDriver			= 14,	// No longer exists, but keep for reference.
		ScxObjectUpdate		= 15,	//  "Advise objects" TCP link.
		ScxManager			= 16,	// No longer exists, but keep for reference.
		ScxDiagnostic		= 17,	// No longer exists, but keep for reference.
		ScxIcon				= 18,	// No longer exists, but keep for reference.
		ScxConfig			= 19,	// General purpose link for server/client conversations based on data length. No longer exists, but keep for reference.
        Advise              = 20,   //  "Advise" TCP link, e.g. property update.
    }

    /// <summary>
    /// Backed by uint because B and C exceed Int32.MaxValue; using them as int requires an
    /// unchecked cast.
    /// </summary>
    internal enum MD5InitializerConstant : uint 
	{
        A = 0x67452301,
        B = 0xefcdab89,
        C = 0x98badcfe,
        D = 0x10325476
    }

    /// <summary>
    /// Plain sequential values, not a flag set, so they are compared with equality.
    /// </summary>
    public enum MethodConfirmType
    {
        Never = 0,
        Always = 1,
        PerUser = 2
    }

    /// <summary>
    /// Confirmation, return and group bits share one int and are read by masking. For example,
    /// 0x1062 has HasReturnValue set; 0x1062 &amp; ConfirmMask is 0x60, which is ConfirmUserNotes,
    /// and 0x1062 &amp; GroupMask is 0x1000, which is IsUserMethod.
    /// </summary>
    [Flags]
    internal enum MethodFlags
    {
        HasReturnValue              = 0x00002,

        /// <summary>
        /// Zero, so it is what a value holds when no confirmation bit is set. HasFlag(ConfirmUser)
        /// is always true, so compare the masked value with equality instead.
        /// </summary>
        ConfirmUser                 = 0x00000,
        ConfirmAlwaysPassword       = 0x00010,
        ConfirmUserPassword         = 0x00020,
        ConfirmAlways               = 0x00040,
        ConfirmNever                = 0x00080,
        /// <summary>
        /// The notes variants are combinations of the single confirmation bits: 0x30 is
        /// ConfirmAlwaysPassword | ConfirmUserPassword, ConfirmAlwaysPasswordNotes works out to
        /// 0x50, ConfirmUserNotes is 0x60 and ConfirmUserPasswordNotes is 0x70.
        /// </summary>
        ConfirmAlwaysNotes          = 0x00030,
        ConfirmAlwaysPasswordNotes  = ConfirmAlways  | 0x0010,
        ConfirmUserNotes            = 0x00060,
        ConfirmUserPasswordNotes    = 0x00070,
        /// <summary>
        /// Evaluates to 0xF0, since ConfirmUser adds nothing; a masked result is matched against
        /// one whole named value with equality.
        /// </summary>
        ConfirmMask                 = ConfirmNever   | ConfirmUser | ConfirmUserPassword | ConfirmAlways | ConfirmAlwaysPassword,

        IsUserMethod                = 0x01000,
        IsAlarmMethod               = 0x02000,

        /// <summary>
        /// Covers 0x1000 to 0x8000, so masking it keeps IsUserMethod and IsAlarmMethod and clears
        /// the confirmation and return bits.
        /// </summary>
        GroupMask = 0x0F000
    }  

    [Flags]
    internal enum MethodParameterFlags
    {
        IsReturnValue = 0x00001,
        IsOptional = 0x00002,

        IsTimeOnly = 0x00004,
        IsDateOnly = 0x00008,

        IsGroup = 0x00020,
        /// <summary>
        /// IsRadioGroup is 0x60 and IsRange is 0xA0, and both contain IsGroup (0x20).
        /// HasFlag(IsGroup) is therefore true for both, while HasFlag(IsRadioGroup) needs the 0x40
        /// bit as well.
        /// </summary>
        IsRadioGroup = IsGroup | 0x00040,

        IsRange = IsGroup | 0x00080,

        /// <summary>
        /// Spans the three bits 0x100, 0x200 and 0x400; masking and shifting right by 8 yields a
        /// number from 0 to 7.
        /// </summary>
        IntervalMask = 0x00700,

        IsFile = 0x01000,

        UsesLabelAsName = 0x02000,

        IsDisabled = 0x04000,

        IsDBReference = 0x08000,

        IsServerFile = 0x10000,
        IsFileSave = 0x20000
    }

    /// <summary>
    /// Object is zero, so HasFlag(Object) is always true; use equality to tell a plain object
    /// target apart.
    /// </summary>
    [Flags]
    public enum MethodTargetType
    {
        Object              = 0x00000000,
        Aggregate           = 0x00000001,
        AlarmCondition      = 0x00000002
    }

    /// <summary>
    /// Every member is a single bit, so several states can be held at once; IsInstance |
    /// HasConfigErrors is 0x44.
    /// </summary>
    [Flags]
    internal enum ObjectFlags
	{
		None						= 0x00000,
		IsAlarmObject				= 0x00001,
		IsGroup						= 0x00002,
		IsInstance					= 0x00004,
		IsControlledByInstance		= 0x00008,
		HasDocumentContentOverride	= 0x00010,
		IsUser						= 0x00020,
		HasConfigErrors				= 0x00040,
        IsInDocumentStore           = 0x00080,          // i.e. in an operator document store
        IsInDocumentStoreOfCurrentUser = 0x00100,       // i.e. in the user's homedir
        IsInActivePermit            = 0x00200,          // i.e. in a permit of the current user
        HasSecurityOverride         = 0x00400,
        HasPaletteOverride          = 0x00800,
        HasTemplateOverride         = 0x01000,
        IsNewObjectInActivePermit   = 0x02000,
        IsInstanceWithNoTemplate    = 0x04000,
        IsInPermit                  = 0x10000,     // In Any permit
        HasMfcContent               = 0x00020000,
        HasWpfContent               = 0x00040000,
        HasOfflineCopy              = 0x00080000,
        IsOfflineCopy               = 0x00100000,
        IsNewOfflineCopy            = 0x00200000,
        IsDeployedOfflineCopy       = 0x00400000,
        IsDocumentStore             = 0x00800000
    }

    /// <summary>
    /// None is zero; WantCompressedReply is the only bit defined.
    /// </summary>
    [Flags]
	internal enum RequestFlags : int
	{
		None					= 0,
        WantCompressedReply     = 1
	}

    /// <summary>
    /// Not a flag set; the sparse values are passed whole to ITest.DoAction.
    /// </summary>
    internal enum ServerAction
    {
        None        = 0,

        TestShutdown        = 5,
        TestStateChange     = 55,
        DisableTemplateTransactions  = 60,
        EnableTemplateTransactions   = 61
    }

    /// <summary>
    /// Event codes run in blocks of a hundred: 0x64 (100) for shutdown and state, 0xC8 (200) for
    /// object changes, 0x12C (300) for property updates and 0x190 (400) for tag changes.
    /// </summary>
    internal static class ServerEventCode
    {
        public const Int32	Shutdown				= 0x00000064;
        public const Int32	StateChanged			= 0x00000065;

        public const Int32	ObjectCreated			= 0x000000C8;
        public const Int32	ObjectModified			= 0x000000C9;
        public const Int32	ObjectDeleted			= 0x000000CA;
        public const Int32	ObjectRenamed			= 0x000000CB;

        public const Int32	PropertyUpdated			= 0x0000012C;

        public const Int32  TagsChanged             = 0x00000190;
    }

    /// <summary>
    /// Method codes run in blocks of a hundred: 100 miscellaneous, 200 database structure, 300
    /// configuration structure, 400 object data, 500 security, 600 areas, 700 tags, 800 permits,
    /// and 0x2710 (10000) for test actions. Several values equal ServerEventCode values;
    /// AdviseStateChange and Shutdown are both 0x64.
    /// </summary>
    internal static class ServerMethodCode
    {
        // Miscellaneous
        public const Int32  AdviseStateChange		= 0x00000064;
        public const Int32  UnadviseStateChange		= 0x00000065;
        public const Int32  GetServerState			= 0x00000066;

        // Structure of the database
        public const Int32  GetClassMetadata		= 0x000000C8;
        public const Int32  GetSeverities			= 0x000000C9;
        public const Int32  ListClassMetadata		= 0x000000CA;
        public const Int32  ListQueries			    = 0x000000CB;

        // Structure of configuration
        public const Int32  LookupObject			= 0x0000012C;
        public const Int32  FindObject				= 0x0000012D;
        public const Int32  ListObjects				= 0x0000012E;
        public const Int32  GetTemplateObject		= 0x0000012F;
        public const Int32  CreateObject			= 0x00000130;
        public const Int32  CreateInstance			= 0x00000131;
        public const Int32  DeleteObject			= 0x00000132; 
        public const Int32  RenameObject			= 0x00000133;
        public const Int32  MoveObject				= 0x00000134;
        public const Int32  CopyObject				= 0x00000134;  // Same as MoveObject
        public const Int32  GetAvailableConversions = 0x00000135;
        public const Int32  ConvertObject           = 0x00000136;
        public const Int32  ConvertInstance			= 0x00000137;
        public const Int32  ExportConfig			= 0x00000138;
        public const Int32  ImportConfig			= 0x00000139;
        public const Int32  AdviseObjectUpdates		= 0x0000013A;
        public const Int32  UnadviseObjectUpdates	= 0x0000013B;
        public const Int32  FindObjects				= 0x0000013C;
        public const Int32  GetExportVersions		= 0x0000013D;
        public const Int32  GetObjectBrowse			= 0x0000013E;
        public const Int32  GetOperatorDocumentStores = 0x0000013F;
        public const Int32  ValidateConfig			= 0x00000140;

        // Reading/writing config. data. within a database object.
        public const Int32  GetProperty				= 0x00000190;
	    public const Int32  SetProperty				= 0x00000191;
	    public const Int32  SetProperties			= 0x00000192;
	    public const Int32  IsPropertyWritable		= 0x00000193;
	    public const Int32  InvokeMethod			= 0x00000194;
        public const Int32  SetAggregate            = 0x00000195;
	    public const Int32  SetSecurity				= 0x00000196;
	    public const Int32  GetSecurity				= 0x00000197;
	    public const Int32  GetPropertyOverrides	= 0x00000198;
	    public const Int32  SetPropertyOverrides	= 0x00000199;
	    public const Int32  GetReferencesTo			= 0x0000019A;
	    public const Int32  GetReferencesFrom		= 0x0000019B;
	    public const Int32  GetEvents				= 0x0000019C;
	    public const Int32  GetAlarms				= 0x0000019D;
	    public const Int32  AdvisePropertyUpdates	= 0x0000019E;
	    public const Int32  UnadvisePropertyUpdates	= 0x0000019F;
	    public const Int32  GetDocumentContent		= 0x000001A0;
	    public const Int32  SetDocumentContent		= 0x000001A1;
        public const Int32  GetUserProfile          = 0x000001A2;
        public const Int32  GetObjectMenu           = 0x000001A3;
        public const Int32  GetObjectStatus         = 0x000001A4;
        public const Int32  GetObjectMethods        = 0x000001A5;
        public const Int32  GetObjectMethod         = 0x000001A6;

	    // Security
	    public const Int32  LogOn					= 0x000001F4;
	    public const Int32  LogOff					= 0x000001F5;
	    public const Int32  InactivityLogOff		= 0x000001F6;
	    public const Int32  ValidatePassword		= 0x000001F7;
	    public const Int32  ChangePassword			= 0x000001F8;
	    public const Int32  ChangeVoicemailPin		= 0x000001F9;
	    public const Int32  GetServerNonce			= 0x000001FA;
        public const Int32  ValidateUser            = 0x000001FB;

        // Area of interest

        public const Int32  FindArea                = 0x00000258;
        public const Int32  LookupArea              = 0x00000259;
        public const Int32  ListAreas               = 0x0000025A;
        public const Int32  CreateArea              = 0x0000025B;
        public const Int32  RenameArea              = 0x0000025C;
        public const Int32  DeleteArea              = 0x0000025D;
        public const Int32  MoveArea                = 0x0000025E;
        public const Int32  CopyArea                = 0x0000025F;

        // Tags

        public const Int32  AddTags                 = 0x000002BC;
        public const Int32  RemoveTags              = 0x000002BD;
        public const Int32  ValidateTags            = 0x000002BE;
        public const Int32  ListTags                = 0x000002BF;
        public const Int32  ReadTagValue            = 0x000002C0;
        public const Int32  WriteTagValue           = 0x000002C1;
        public const Int32  GetTagBrowse            = 0x000002C2;

        // Configuration permits

        public const Int32  OfflineObjectCreate      = 0x00000320;
        public const Int32  OfflineObjectAssign      = 0x00000321;
        public const Int32  OfflineObjectSetDeployState = 0x00000322;
        public const Int32  OfflineObjectCommit      = 0x00000323;
        public const Int32  OfflineObjectQuery       = 0x00000324;

        // Action (testing)

        public const Int32  DoAction                = 0x00002710;
    }

    /// <summary>
    /// None is zero; Readable | Writable is 3, meaning both rights.
    /// </summary>
    [Flags]
    public enum TagAccessRights
    {
        None                    = 0x00000000,
        Readable                = 0x00000001,
        Writable                = 0x00000002
    }

    /// <summary>
    /// Sequential indexes, not bits. Max takes the value 21, one past CanFilterAlarmBanner, so it
    /// gives the number of entries from None through the last capability.
    /// </summary>
    public enum UserCapability
    {
        None                        = 0,
        DoubleClickEditsDocuments    = 1,
        DoubleClickShowsProperties   = 2,
        CanToggleFullScreen          = 3,
        CanCloseViewX                = 4,
        CanOperate                   = 5,
        CanDisplayAlarms             = 6,
        CanDisplayEvents             = 7,
        CanViewConfiguration         = 8,
        CanConfigureDocuments        = 9,
        CanConfigureDatabase         = 10,
        CanConfigureOptions          = 11,
        CanDisableAlarmBell          = 12,
        IsAlarmBellInitiallyDisabled = 13,
        CanSelectMultipleAlarms      = 14,
        HasAlarmBannerAtTop          = 15,
        CanResizeAlarmBanner         = 16,
        CanMoveAlarmBanner           = 17,
        CanRemoveAlarmBanner         = 18,
        CanDebugScripts              = 19,
        CanFilterAlarmBanner         = 20,
        Max
    }
}
