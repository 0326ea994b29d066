/*
 * Decodes the binary replies that a COM peer serializes for the .NET client into the client's
 * detail and metadata objects, reading strings as UTF-16 with an Int32 length prefix. Every Read
 * method consumes fields in a fixed order, and object initializers run in textual order, so the
 * order of members in each initializer is the wire order. Composite readers call the smaller ones,
 * such as object menus into object details or class metadata into property and method metadata,
 * and they share one stream position. PeerVersion gates fields that only some peers send, so it
 * must be set before reading data from an older peer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using RalriFen.Client.Simple;
using RalriFen.Util;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// All RalriFen C# and .NET integration is done via C# extensions to regular SCX remote protocol COM clients
    /// This class will read data that the RalriFen COM plugin has serialized to send back to its peer COM client,
    /// which is the .NET component.
    /// </summary>
    class ScxComReader : BinaryReader
    {
        /// <summary>
        /// Maps the position of each feature flag in a user profile reply to a capability.
        /// Positions that map to None have no matching capability. Flags at positions past the end
        /// of this table are read from the stream but dropped.
        /// </summary>
        static readonly UserCapability[] featuresToCapabilities = new[]
        {
            UserCapability.None,
            UserCapability.None,
            UserCapability.DoubleClickEditsDocuments,
            UserCapability.DoubleClickShowsProperties,
            UserCapability.CanToggleFullScreen,
            UserCapability.CanCloseViewX,
            UserCapability.CanOperate,
            UserCapability.CanDisplayAlarms,
            UserCapability.CanDisplayEvents,
            UserCapability.CanViewConfiguration,
            UserCapability.CanConfigureDocuments,
            UserCapability.CanConfigureDatabase,
            UserCapability.CanConfigureOptions,
            UserCapability.None,
            UserCapability.CanDisableAlarmBell,
            UserCapability.IsAlarmBellInitiallyDisabled,
            UserCapability.CanSelectMultipleAlarms,
            UserCapability.HasAlarmBannerAtTop,
            UserCapability.CanResizeAlarmBanner,
            UserCapability.CanMoveAlarmBanner,
            UserCapability.CanRemoveAlarmBanner,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.None,
            UserCapability.CanDebugScripts,
            UserCapability.None,
            UserCapability.CanFilterAlarmBanner
        };

        /// <summary>
        /// Icon keys that the peer can send in a browse node's class name field. A match replaces
        /// the default database-object icon and clears the class name.
        /// </summary>
        static readonly IDictionary<string, BrowseIconType> iconTypes = new Dictionary<string, BrowseIconType>
        {
            {"SCX_ICON_UNKNOWN",            BrowseIconType.Unknown},
            {"SCX_ICON_OBJECTS",            BrowseIconType.Objects},
            {"SCX_ICON_CONFIG",             BrowseIconType.Config},
            {"SCX_ICON_AGGREGATE",          BrowseIconType.Aggregate},
            {"SCX_ICON_SEARCH_KEYS",        BrowseIconType.SearchKeys},
            {"SCX_ICON_SEARCH_KEY",         BrowseIconType.SearchKey},
            {"SCX_ICON_REGISTER_SPACES",    BrowseIconType.RegisterSpaces},
            {"SCX_ICON_REGISTER_SPACE",     BrowseIconType.RegisterSpace},
            {"SCX_ICON_TAG",                BrowseIconType.Tag},
            {"SCX_ICON_NETWORK",            BrowseIconType.Network},
            {"SCX_ICON_DOMAIN",             BrowseIconType.Domain},
            {"SCX_ICON_ONLINE",             BrowseIconType.Server},
            {"SCX_ICON_SERIAL_PORT",        BrowseIconType.SerialPort},
            {"SCX_ICON_FOLDER",             BrowseIconType.Folder},
            {"SCX_ICON_DRIVE_REMOVABLE",    BrowseIconType.DriveRemovable},
            {"SCX_ICON_DRIVE_FIXED",        BrowseIconType.DriveFixed},
            {"SCX_ICON_DRIVE_REMOTE",       BrowseIconType.DriveRemote},
            {"SCX_ICON_DRIVE_CDROM",        BrowseIconType.DriveCdRom},
            {"SCX_ICON_DRIVE_RAMDISK",      BrowseIconType.DriveRamDisk},
            {"SCX_ICON_STATUS_ROW",         BrowseIconType.StatusRow},
            {"SCX_ICON_STATUS_GROUP",       BrowseIconType.StatusGroup},
            {"SCX_ICON_LIST",               BrowseIconType.List},
            {"SCX_ICON_HISTORIC_TAG",       BrowseIconType.HistoricTag},
            {"SCX_ICON_ALARM_CONDITION",    BrowseIconType.AlarmCondition},
            {"SCX_ICON_COLOURPALETTE",      BrowseIconType.ColourPalette},
            {"SCX_ICON_COLOURPALETTE_ENTRY",BrowseIconType.ColourPaletteEntry}
        };

        /// <summary>
        /// The base reader decodes chars as UTF-16 little-endian, so ReadChars and ReadString
        /// consume two bytes per character.
        /// </summary>
        public ScxComReader(Stream stream)
            : base(stream, Encoding.Unicode)
        {
            // Starts by assuming the peer is the current version, so every version-gated field is
            // read unless the caller lowers this.
            PeerVersion = VersionNumber.CurrentVersion;
        }

        /// <summary>
        /// Version of the peer being read from.
        /// </summary>
        public VersionNumber PeerVersion { get; set; }

        /// <summary>
        /// Reads an Int32 count of UTF-16 chars that includes a terminating NUL, then returns every
        /// char but the last. For example, a count of 4 covering "abc\0" returns "abc". A count of
        /// 0 consumes no chars and gives an empty string.
        /// </summary>
        public override string ReadString()
        {
            int length = ReadInt32();
            if (length == 0)
                return string.Empty;
            // Throws if the count is negative, because the last char is dropped without being
            // checked.
            return new string(ReadChars(length), 0, length - 1);
        }

        /// <summary>
        /// Decodes a 4-byte Win32-style BOOL, unlike ReadBoolean, which consumes only one byte. Any
        /// nonzero value is true.
        /// </summary>
        public bool ReadBOOL() { return ReadInt32() != 0; }

        /// <summary>
        /// Reads a VARIANT that starts with an Int16 type tag. Scalars go straight to
        /// ReadVariantContent. One-dimensional zero-based arrays become a CLR array of the element
        /// type, and each element is read in turn.
        /// </summary>
        public object ReadVariant()
        {
            // The Array flag is a bit in this tag, so the remaining bits give the element type
            // only after the array header has been consumed.
            VarType vt = (VarType)ReadInt16();

            if ((vt & VarType.Array) != 0)
            {
                // A zero here means an empty array. It returns null, and no bounds or element tag
                // are read after it.
                int dimensions = ReadInt32();

                if (dimensions == 0)
                    // Empty variant array, ignore
                    return null;
                if (dimensions != 1)
                    // We don't support multi-dim (if we've been asked to serialise them, we'll do something about it)
                    throw new System.NotSupportedException(ExceptionMessages.NotSupported_MultiDimArrays);

                // The lower bound must be zero. The peer sends it before the upper bound.
                if (ReadInt32() != 0)
                    throw new System.NotSupportedException(ExceptionMessages.NotSupported_NonZeroBasedArrays);

                // The peer sends the upper bound, not the count, so a value of 4 yields 5 elements
                // with indices 0 to 4.
                int elements = ReadInt32() + 1;
                // A second type tag after the bounds gives the element type, and it is used both
                // for the CLR array type and for decoding each element.
                vt = (VarType)ReadInt16();

                var arrayElementType = VariantHelpers.VarTypeToClrType(vt);
                var array = Array.CreateInstance(arrayElementType, elements);
                // Variant elements each carry their own type tag, so they are read recursively
                // through ReadVariant. This allows nested arrays and mixed types.
                if (vt == VarType.Variant)
                {
                    // Needs indirection
                    for (int e = 0; e < elements; e++)
                        array.SetValue(ReadVariant(), e);
                }
                else
                {
                    // Typed elements have no per-element tag, only the raw content for the shared
                    // tag.
                    for (int e = 0; e < elements; e++)
                        array.SetValue(ReadVariantContent(vt), e);
                }

                return array;
            }
            else
            {
                return ReadVariantContent(vt);
            }
        }

        /// <summary>
        /// Reads a browse node as an is-branch byte, label, class name and description, then
        /// resolves the icon.
        /// </summary>
        public BrowseNode ReadBrowseNode()
        {
            // IconType is not read from the stream. It is set to DatabaseObject here and only
            // replaced if the class name turns out to be an icon key.
            BrowseNode node = new BrowseNode
            {
                NodeType = ReadBoolean() ? BrowseNodeType.Branch : BrowseNodeType.Leaf,
                Label = ReadString(),
                IconType = BrowseIconType.DatabaseObject,
                ClassName = ReadString(),
                Description = ReadString(),
            };

            BrowseIconType type;
            // The class name field carries an icon key for non-database nodes. A match means it is
            // not a real class, so it is blanked after the icon is taken.
            if (iconTypes.TryGetValue(node.ClassName, out type))
            {
                node.IconType = type;
                node.ClassName = string.Empty;
            }

            return node;
        }

        /// <summary>
        /// Reads a class definition followed by counted lists of derived class names, properties,
        /// methods, aggregates and alarm conditions. Each list is wrapped read-only.
        /// </summary>
        public ClassMetadata ReadClassMetadata()
        {
            var result = new ClassMetadata
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                Category = ReadString()
            };

            // Flags are present only when the peer's minor version is at least 69 and its build is
            // at least 3294. Otherwise Flags keeps its default value.
            if (PeerVersion.Minor >= 69 && PeerVersion.Build >= 3294)
                result.Flags = (ClassFlags)ReadInt32();

            result.BaseClass = ReadString();

            // Each list is an Int32 count followed by that many items. A count of zero gives an
            // empty read-only collection.
            var derivedClasses = new string[ReadInt32()];
            for (int c = 0; c < derivedClasses.Length; c++)
                derivedClasses[c] = ReadString();
            result.DerivedClasses = Array.AsReadOnly(derivedClasses);

            // The icon is an Int32 byte count followed by raw bytes, exposed as a non-writable
            // MemoryStream over those bytes.
            result.Icon = new MemoryStream(ReadBytes(ReadInt32()), false);

            // Read only when the minor version is at least 69 and the build is at least 3725,
            // after the icon and before the property list.
            if (PeerVersion.Minor >= 69 && PeerVersion.Build >= 3725)
                result.DefaultPropertyName = ReadString();

            // Property records are themselves version-gated, so PeerVersion affects how many bytes
            // each one consumes.
            var properties = new PropertyMetadata[ReadInt32()];
            for (int p = 0; p < properties.Length; p++)
                properties[p] = ReadPropertyMetadata();
            result.Properties = Array.AsReadOnly(properties);

            var methods = new MethodMetadata[ReadInt32()];
            for (int m = 0; m < methods.Length; m++)
                methods[m] = ReadMethodMetadata();
            result.Methods = Array.AsReadOnly(methods);

            var aggregates = new AggregateMetadata[ReadInt32()];
            for (int a = 0; a < aggregates.Length; a++)
                aggregates[a] = ReadAggregateMetadata();
            result.Aggregates = Array.AsReadOnly(aggregates);

            var alarmConditions = new AlarmConditionMetadata[ReadInt32()];
            for (int ac = 0; ac < alarmConditions.Length; ac++)
                alarmConditions[ac] = ReadAlarmConditionMetadata();
            result.AlarmConditions = Array.AsReadOnly(alarmConditions);

            return result;
        }

        /// <summary>
        /// Same layout as the start of class metadata, but the icon follows the category directly,
        /// with no flags or class lists between them.
        /// </summary>
        public ConversionDetails ReadConversionDetails()
        {
            return new ConversionDetails
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                Category = ReadString(),
                Icon = new MemoryStream(ReadBytes(ReadInt32()), false)
            };
        }

        /// <summary>
        /// Reads an object record followed by its aggregate list, config CRC and alarm condition
        /// names. Ids equal to Root are normalised so that callers see Null instead.
        /// </summary>
        public ObjectDetails ReadObjectDetails()
        {
            var result = new ObjectDetails
            {
                Id = (ObjectId)ReadInt32(),
                ClassName = ReadString(),
                ParentId = (ObjectId)ReadInt32(),
                Name = ReadString(),
                FullName = ReadString(),
                TemplateId = (ObjectId)ReadInt32(),
                Flags = (ObjectFlags)ReadInt32(),
                AccessRights = (ObjectPermissions)ReadInt32(),
                ConfigVersion = ReadInt32(),
                InstanceId = (ObjectId)ReadInt32(),
            };

            // The root object's parent is reported as Null whatever value the peer sent.
            if (result.Id == ObjectId.Root)
                result.ParentId = ObjectId.Null;
            // A template or instance id equal to Root means none, so it is mapped to Null.
            if (result.TemplateId == ObjectId.Root)
                result.TemplateId = ObjectId.Null;
            if (result.InstanceId == ObjectId.Root)
                result.InstanceId = ObjectId.Null;

            // Aggregate records come after the fixed fields. The CRC and alarm conditions follow
            // the whole aggregate list, so the list must be fully consumed first.
            var aggregates = new AggregateDetails[ReadInt32()];
            for (int c = 0; c < aggregates.Length; c++)
                aggregates[c] = ReadAggregateDetails();
            result.Aggregates = Array.AsReadOnly<AggregateDetails>(aggregates);

            result.ConfigCrc = ReadInt32();

            // Alarm condition names are an Int32 count followed by strings.
            int cn = ReadInt32();
            var alarmConditions = new string[cn];
            for (int cn_i = 0; cn_i < cn; cn_i++)
                alarmConditions[cn_i] = ReadString();
            result.AlarmConditions = Array.AsReadOnly<string>(alarmConditions);

            return result;
        }

        /// <summary>
        /// Reads an aggregate's name, index and flags, then two counted string lists: class names,
        /// then alarm condition names.
        /// </summary>
        public AggregateDetails ReadAggregateDetails()
        {
            var result = new AggregateDetails
            {
                Name = ReadString(),
                Index = ReadInt32(),
                Flags = (AggregateFlags)ReadInt32()
            };

            var classNames = new string[ReadInt32()];
            for (int c = 0; c < classNames.Length; c++)
                classNames[c] = ReadString();
            result.Classes = Array.AsReadOnly(classNames);

            int cn = ReadInt32();
            var alarmConditions = new string[cn];
            for (int cn_i = 0; cn_i < cn; cn_i++)
                alarmConditions[cn_i] = ReadString();
            result.AlarmConditions = Array.AsReadOnly<string>(alarmConditions);

            return result;
        }

        /// <summary>
        /// Reads an Int32 count, then one record per warning with fields in the order shown. A
        /// count of zero returns an empty array.
        /// </summary>
        public Warning[] ReadWarnings()
        {
            int count = ReadInt32();
            var result = new Warning[count];
            for (int w = 0; w < count; w++)
            {
                result[w] = new Warning
                {
                    Text = ReadString(),
                    ObjectId = (ObjectId)ReadInt32(),
                    ObjectName = ReadString(),
                    Data = ReadInt32(),
                    AggregateName = ReadString(),
                    FieldName = ReadString()
                };
            }
            return result;
        }

        /// <summary>
        /// Reads an Int32 count of entries, each a principal string and a 4-byte permission mask. A
        /// 4-byte inherited flag follows the entries.
        /// </summary>
        public AccessControlList ReadAccessControlList()
        {
            AccessControlList result = new AccessControlList();
            int aceCount = ReadInt32();
            for (int a = 0; a < aceCount; a++)
                result.Add(new AccessControlEntry(ReadString(), (ObjectPermissions)ReadInt32()));
            result.InheritedFromParent = ReadBOOL();
            return result;
        }

        /// <summary>
        /// Most fields in this reply are read only to advance the stream. Only the state, its
        /// description and the change time are kept. Every discarded read must stay in place, or
        /// the fields after it would be misread.
        /// </summary>
        public ServerStateDetails ReadServerStateDetails()
        {
            var serverStateDetails = new ServerStateDetails();
            // Discarded leading Int32, read before the state.
            ReadInt32();
            serverStateDetails.State = (ServerState)ReadInt32();
            serverStateDetails.StateDescription = ReadString();
            ReadInt32();
            const int strings = 5;
            for (int n = 1; n <= strings; n++)
                // strings are: Version, Operating system, CPU speed, CPU load, Memory
                ReadString();
            // Peers with a minor version of 72 or above send one more string here, so skipping it
            // for older peers keeps the remaining fields aligned.
            if (PeerVersion.Minor >= 72)
                // extra string is: Operating system type
                ReadString();
            ReadString(); // Path
            ReadString(); // physicalServerName
            // The Int64 is a Windows FILETIME. FromFileTime yields local time, and ToUniversalTime
            // turns it into a zero-offset value.
            serverStateDetails.StateChangeTime = DateTimeOffset.FromFileTime(ReadInt64()).ToUniversalTime();
            // The trailing fields are a 4-byte BOOL, an Int64, an Int16 and a string, all
            // discarded.
            ReadBOOL(); // CalculationDue;
            ReadInt64(); // CalculationTimeDueToExecutionTime;
            ReadInt16(); // ExternalTimeQualityText;
            ReadString(); // ExternalTimeServer;
            return serverStateDetails;
        }

        public AreaDetails ReadAreaDetails()
        {
            return new AreaDetails
            {
                Id = (AreaOfInterestId)ReadInt32(),
                Name = ReadString(),
                ParentId = (AreaOfInterestId)ReadInt32(),
                FullName = ReadString()
            };
        }

        /// <summary>
        /// Reads the severity first (an Int32 priority and a description), then a FILETIME
        /// converted to UTC, then four strings.
        /// </summary>
        public EventDetails ReadEventDetails() => new EventDetails
        {
            Severity = ReadSeverity(),
            Time = DateTimeOffset.FromFileTime(ReadInt64()).ToUniversalTime(),
            Source = ReadString(),
            Message = ReadString(),
            Category = ReadString(),
            User = ReadString()
        };

        /// <summary>
        /// The state Int32 comes before the severity, unlike event details. The active time is a
        /// FILETIME converted to UTC.
        /// </summary>
        public AlarmDetails ReadAlarmDetails() => new AlarmDetails
        {
            State = (AlarmState)ReadInt32(),
            Severity = ReadSeverity(),
            ConditionName = ReadString(),
            SubConditionName = ReadString(),
            ActiveTime = DateTimeOffset.FromFileTime(ReadInt64()).ToUniversalTime(),
            Source = ReadString(),
            Message = ReadString(),
            Category = ReadString()
        };

        /// <summary>
        /// The priority travels as an Int32 but is narrowed to short, so values outside the Int16
        /// range wrap.
        /// </summary>
        public Severity ReadSeverity() => new Severity
        {
            Priority = (short)ReadInt32(),
            Description = ReadString()
        };

        /// <summary>
        /// Copies an Int32-length-prefixed block of bytes into the caller's stream in chunks of up
        /// to 8 KB. For example, a length of 20000 gives reads of 8192, 8192 and 3616 bytes.
        /// </summary>
        public void ReadStream(Stream stream)
        {
            byte[] buffer = new byte[8 * 1024];

            int bytesToRead = ReadInt32();
            while (bytesToRead != 0)
            {
                // Read may return fewer bytes than asked, so the remaining count is reduced by
                // what actually arrived.
                int bytesRead = Read(buffer, 0, Math.Min(bytesToRead, buffer.Length));
                // A zero result means the source ended before the announced length was reached.
                if (bytesRead <= 0)
                    throw new EndOfStreamException();
                stream.Write(buffer, 0, bytesRead);
                bytesToRead -= bytesRead;
            }
        }

        /// <summary>
        /// Reads profile settings in wire order. The calendar is one byte, the flags are one-byte
        /// booleans, and the timeouts are Int32 minutes. Dock state strings and capability flags
        /// follow.
        /// </summary>
        public UserProfileDetails ReadUserProfileDetails()
        {
            var up = new UserProfileDetails
            {
                Locale = ReadInt32(),
                Calendar = (CalendarType)ReadByte(),
                DisplayTimesInUtc = ReadBoolean(),
                DefaultDateFormat = ReadString(),
                Homepage = ReadString(),
                InactivityTimeout = TimeSpan.FromMinutes(ReadInt32()),
                MustConfirmMethods = ReadBoolean(),
                MinimumAlarmBannerRows = ReadInt32(),
                AlarmBannerFilterTimeout = TimeSpan.FromMinutes(ReadInt32()),
                Favorites = ReadString(),
                DockStates = new string[ReadInt32()]
            };
            // DockStates was sized from the count read inside the initializer, so its strings are
            // read here after all the scalar settings.
            for (int i = 0; i < up.DockStates.Length; i++)
                up.DockStates[i] = ReadString();
            // The count is read once into j. Each flag is one byte, and every flag is consumed
            // even when it is not mapped.
            for (int j = ReadInt32(), i = 0; i < j; i++)
            {
                bool enabled = ReadBoolean();
                // Flags beyond the mapping table are dropped, so a peer sending more features than
                // the table holds still parses.
                if (i < featuresToCapabilities.Length)
                    up.Capabilities[(int)featuresToCapabilities[i]] = enabled;
            }
            return up;
        }

        /// <summary>
        /// Reads four counted lists (methods, trends, queries, links), then up to five optional
        /// objects. Each optional object is preceded by a one-byte presence flag.
        /// </summary>
        public ObjectMenuDetails ReadObjectMenuDetails()
        {
            var result = new ObjectMenuDetails();
            var methods = new MethodDetails[ReadInt32()];
            for (int m = 0; m < methods.Length; m++)
                methods[m] = ReadMethodDetails();
            result.Methods = Array.AsReadOnly(methods);

            var trends = new TrendDetails[ReadInt32()];
            for (int t = 0; t < trends.Length; t++)
                trends[t] = ReadTrendDetails();
            result.Trends = Array.AsReadOnly(trends);

            var queries = new QueryDetails[ReadInt32()];
            for (int q = 0; q < queries.Length; q++)
                queries[q] = ReadQueryDetails(true);
            result.Queries = Array.AsReadOnly(queries);

            var links = new LinkDetails[ReadInt32()];
            for (int l = 0; l < links.Length; l++)
                links[l] = ReadLinkDetails();
            result.Links = Array.AsReadOnly(links);

            // When the flag is false, no object bytes follow and the property stays unset.
            if (ReadBoolean()) result.AlarmView = ReadObjectDetails();
            if (ReadBoolean()) result.HelpView = ReadObjectDetails();
            if (ReadBoolean()) result.DefaultView = ReadObjectDetails();
            if (ReadBoolean()) result.TemplateObject = ReadObjectDetails();
            if (ReadBoolean()) result.Template = ReadObjectDetails();
            return result;
        }

        /// <summary>
        /// In menu replies the display name comes before the title. When readDisplayName is false,
        /// the stream has no display name and the title is used for both.
        /// </summary>
        public QueryDetails ReadQueryDetails(bool readDisplayName)
        {
            var result = new QueryDetails();
            if (readDisplayName)
                result.DisplayName = ReadString();
            result.Title = ReadString();
            if (!readDisplayName)
                result.DisplayName = result.Title;
            result.Query = ReadString();
            return result;
        }

        /// <summary>
        /// A status entry is a name followed by a tagged variant value.
        /// </summary>
        public ObjectStatusDetails ReadObjectStatusDetails()
        {
            var status = new ObjectStatusDetails();
            status.Name = ReadString();
            status.Value = ReadVariant();
            return status;
        }

        /// <summary>
        /// Reads the object's id, two one-byte flags and full name, then a counted list of property
        /// changes.
        /// </summary>
        public ObjectChangeDetails ReadObjectChangeDetails()
        {
            var result = new ObjectChangeDetails
            {
                Id = (ObjectId)ReadInt32(),
                IsNew = ReadBoolean(),
                IsDeployed = ReadBoolean(),
                FullName = ReadString()
            };

            var changes = new PropertyChangeDetails[ReadInt32()];
            for (int c = 0; c < changes.Length; c++)
                changes[c] = ReadPropertyChangeDetails();
            result.Changes = Array.AsReadOnly(changes);

            return result;
        }

        /// <summary>
        /// Each change is a property name, then old and new values as tagged variants, which may be
        /// arrays.
        /// </summary>
        public PropertyChangeDetails ReadPropertyChangeDetails()
        {
            var detail = new PropertyChangeDetails();
            detail.Name = ReadString();
            detail.OldValue = ReadVariant();
            detail.NewValue = ReadVariant();
            return detail;
        }

        /// <summary>
        /// Builds the method's name as a dotted path. Each step adds its name plus a dot, then a
        /// fixed 24-char method name is appended. Two steps "A" and "B" with method "Run" give
        /// "A.B.Run".
        /// </summary>
        public MethodDetails ReadMethodDetails()
        {
            var method = new MethodDetails();
            method.DisplayName = ReadString();

            // With zero steps, the name is just the fixed-length method name.
            StringBuilder name = new StringBuilder();
            int steps = ReadInt32();
            for (int s = 0; s < steps; s++)
            {
                // Each step starts with an Int32 id whose top four bits give the kind of attribute
                // that step refers to.
                long id = ReadInt32();
                // For example, id 0x3000012A masked gives 0x30000000 and marks the method as
                // targeting an aggregate. Targets accumulate with OR across steps.
                const long as_attrType = 0xF0000000;
                if ((id & as_attrType) == 0x30000000 || (id & as_attrType) == 0x60000000)
                    method.Target |= MethodTargetType.Aggregate;
                else if ((id & as_attrType) == 0x70000000)
                    method.Target |= MethodTargetType.AlarmCondition;
                name.Append(ReadString());
                name.Append(".");
            }
            ReadInt32(); // Now reference the method itself, but this should not exist any more
            // Always consumes 24 chars (48 bytes), whatever the name's actual length.
            name.Append(ReadFixedLengthString(24));

            method.Name = name.ToString();

            // Parameter records vary in length because each can carry range or enumeration data.
            var parameters = new MethodParameterDetails[ReadInt32()];
            for (int p = 0; p < parameters.Length; p++)
                parameters[p] = ReadParameterDetails();
            method.Parameters = Array.AsReadOnly(parameters);

            // Confirm text, flags and description follow the parameter list.
            method.ConfirmText = ReadString();
            method.Flags = (MethodFlags)ReadInt32();
            method.Description = ReadString();

            return method;
        }

        /// <summary>
        /// Maps a database field type code to a CLR type. The array bit gives an array of the
        /// element type, and nullable value types are wrapped in Nullable.
        /// </summary>
        static Type FieldTypeToClrType(FieldType fieldType, bool isNullable)
        {
            Type result;
            // The array bit is cleared so the switch sees only the base code. For example, 0x1002
            // becomes DB_LONG.
            FieldType type = fieldType & ~FieldType.DB_ARRAY;
            switch (type)
            {
                case FieldType.DB_BOOL: result = typeof(bool); break;
                case FieldType.DB_BYTE: result = typeof(byte); break;
                case FieldType.DB_WORD: result = typeof(short); break;
                case FieldType.DB_LONG:
                case FieldType.DB_COLOUR: result = typeof(int); break;
                case FieldType.DB_UWORD: result = typeof(ushort); break;
                case FieldType.DB_ULONG: result = typeof(uint); break;
                case FieldType.DB_FLOAT: result = typeof(float); break;
                case FieldType.DB_DOUBLE: result = typeof(double); break;
                case FieldType.DB_STRING:
                case FieldType.DB_STRING_STL: result = typeof(string); break;
                case FieldType.DB_TIME: result = typeof(DateTimeOffset); break;
                case FieldType.DB_REF: result = typeof(ObjectId); break;
                case FieldType.DB_AOI_REF: result = typeof(AreaOfInterestId); break;
                case FieldType.DB_VARIANT: result = typeof(object); break;
                default: throw new NotSupportedException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.NotSupported_UnsupportedDbType, fieldType));
            }

            // Array types are returned without a Nullable wrapper, so 0x1002 gives int[] even when
            // isNullable is true.
            if ((fieldType & FieldType.DB_ARRAY) != 0)
                return result.MakeArrayType();
            // Only value types are wrapped. A nullable DB_TIME gives DateTimeOffset?, while a
            // nullable DB_STRING stays string.
            if (isNullable && result.IsValueType)
                return typeof(Nullable<>).MakeGenericType(result);
            return result;
        }

        /// <summary>
        /// Reads exactly the given number of chars and returns those before the first NUL. With no
        /// NUL, all of them are returned.
        /// </summary>
        string ReadFixedLengthString(int length)
        {
            var fixedSizedString = ReadChars(length);
            length = 0;
            while (length < fixedSizedString.Length && fixedSizedString[length] != '\x0000')
                length++;
            return new string(fixedSizedString, 0, length);
        }

        /// <summary>
        /// Reads an Int32 length and then that many chars. A length of -1 gives an empty string,
        /// with no chars read.
        /// </summary>
        string ReadBSTR()
        {
            int byteLength = ReadInt32();
            if (byteLength == -1)
                return string.Empty;
            int charLength = byteLength;
            return new string(ReadChars(charLength));
        }

        /// <summary>
        /// Decodes a value for a tag that has already been read. Empty and Null consume nothing and
        /// return null, and unlisted tags throw.
        /// </summary>
        object ReadVariantContent(VarType vt)
        {
            switch (vt)
            {
                case VarType.Empty:
                case VarType.Null:
                    return null;
                // A COM VARIANT_BOOL is two bytes with -1 for true, so any other value, including
                // 1, decodes as false.
                case VarType.Boolean: return ReadInt16() == -1;
                case VarType.SByte: return ReadSByte();
                case VarType.Short: return ReadInt16();
                case VarType.Int: return ReadInt32();
                case VarType.Long: return ReadInt64();
                case VarType.Byte: return ReadByte();
                case VarType.UShort: return ReadUInt16();
                case VarType.UInt: return ReadUInt32();
                case VarType.ULong: return ReadUInt64();
                case VarType.Float: return ReadSingle();
                case VarType.Double: return ReadDouble();
                // The double is an OLE Automation date. It is given a zero offset, so it is
                // treated as UTC with no conversion.
                case VarType.DateTime: return new System.DateTimeOffset(DateTime.FromOADate(ReadDouble()), new TimeSpan());
                case VarType.String: return ReadBSTR();
                default: throw new System.NotSupportedException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.NotSupported_UnsupportedVarType, vt));
            }
        }

        /// <summary>
        /// FieldTypeToClrType's arguments are read left to right: the Int32 type code, then a
        /// one-byte nullable flag. This matches the wire order.
        /// </summary>
        PropertyMetadata ReadPropertyMetadata()
        {
            var property = new PropertyMetadata
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                Description = ReadString(),
                PropertyType = (PropertyType)ReadInt32(),
                DataType = FieldTypeToClrType((FieldType)ReadInt32(), ReadBoolean()),
                Length = ReadInt32(),
                ReferenceClass = ReadString(),
                IsReadable = ReadBoolean(),
                IsWritable = ReadBoolean(),
                WritePermissions = (ObjectPermissions)ReadInt32()
            };
            // The OPC property id is read only when the minor version is at least 70 and the build
            // is at least 3819.
            if (PeerVersion.Minor >= 70 && PeerVersion.Build >= 3819)
            {
                property.OpcPropertyId = this.ReadUInt32();
            }

            return property;
        }

        /// <summary>
        /// The return type is an Int16 VARTYPE mapped through VariantHelpers. The parameter list
        /// follows the return type.
        /// </summary>
        MethodMetadata ReadMethodMetadata()
        {
            var method = new MethodMetadata
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                Description = ReadString(),
                InvokePermissions = (ObjectPermissions)ReadInt32(),
                ReturnType = VariantHelpers.VarTypeToClrType((VarType)ReadInt16())
            };

            var parameters = new MethodParameterMetadata[ReadInt32()];
            for (int p = 0; p < parameters.Length; p++)
                parameters[p] = ReadParameterMetadata();
            method.Parameters = Array.AsReadOnly(parameters);

            return method;
        }

        /// <summary>
        /// The parameter type is an Int16 VARTYPE, and a one-byte optional flag ends the record.
        /// </summary>
        MethodParameterMetadata ReadParameterMetadata()
        {
            return new MethodParameterMetadata
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                Description = ReadString(),
                ParameterType = VariantHelpers.VarTypeToClrType((VarType)ReadInt16()),
                IsOptional = ReadBoolean()
            };
        }

        /// <summary>
        /// Reads the name, display name and a one-byte can-disable flag, then a counted list of
        /// class names.
        /// </summary>
        AggregateMetadata ReadAggregateMetadata()
        {
            var aggregate = new AggregateMetadata
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                CanDisable = ReadBoolean()
            };
            var classNames = new string[ReadInt32()];
            for (int c = 0; c < classNames.Length; c++)
                classNames[c] = ReadString();
            aggregate.Classes = Array.AsReadOnly(classNames);

            return aggregate;
        }

        /// <summary>
        /// Sub-condition names follow the category as an Int32 count and strings.
        /// </summary>
        AlarmConditionMetadata ReadAlarmConditionMetadata()
        {
            var alarmCondition = new AlarmConditionMetadata
            {
                Name = ReadString(),
                DisplayName = ReadString(),
                Category = ReadString()
            };
            var subconditions = new string[ReadInt32()];
            for (int sc = 0; sc < subconditions.Length; sc++)
                subconditions[sc] = ReadString();
            alarmCondition.SubConditions = Array.AsReadOnly(subconditions);

            return alarmCondition;
        }

        /// <summary>
        /// Reads the display name, then a type code that says what extra data follows: nothing, a
        /// range, or an enumeration with or without values. The default value and remaining fields
        /// come after that.
        /// </summary>
        MethodParameterDetails ReadParameterDetails()
        {
            var result = new MethodParameterDetails
            {
                DisplayName = ReadString()
            };

            // Codes 2 and 3 share the enumeration reader, and only code 3 carries a value for each
            // description.
            int type = ReadInt32();
            switch (type)
            {
                case 0: // No special properties
                    break;
                case 1: // SCXEU_RANGE
                    result.Range = ReadRangeDetails();
                    break;
                case 2: // SCXEU_ENUM
                case 3: // SCXEU_FENUM
                    result.Enumeration = ReadEnumerationDetails(type == 3);
                    break;
                default:
                    throw new System.NotSupportedException("Unsupported SCXEUTYPE returned for method parameter");
            }

            // Read after the range or enumeration block, as a tagged variant that may be null.
            result.DefaultValue = ReadVariant();
            result.Name = ReadString();
            result.Flags = (MethodParameterFlags)ReadInt32();
            result.DataType = VariantHelpers.VarTypeToClrType((VarType)ReadInt16());
            result.Format = ReadString();
            result.Description = ReadString();

            // A non-null default overrides the declared type with its runtime type. For example,
            // an Int32 default gives typeof(int) even if the tag said Variant.
            if (result.DefaultValue != null)
                result.DataType = result.DefaultValue.GetType();

            return result;
        }

        /// <summary>
        /// The minimum and maximum are two eight-byte doubles, in that order.
        /// </summary>
        RangeDetails ReadRangeDetails()
        {
            return new RangeDetails
            {
                Minimum = ReadDouble(),
                Maximum = ReadDouble()
            };
        }

        /// <summary>
        /// Each description is followed by its value variant only when hasValues is true. A flags
        /// byte then ends the block. Without values, Values stays unset and no flags byte is read.
        /// </summary>
        EnumerationDetails ReadEnumerationDetails(bool hasValues)
        {
            var result = new EnumerationDetails();

            // The values array is always allocated but is only exposed when hasValues is true.
            var descriptions = new string[ReadInt32()];
            var values = new object[descriptions.Length];

            for (int v = 0; v < descriptions.Length; v++)
            {
                descriptions[v] = ReadString();
                if (hasValues)
                    values[v] = ReadVariant();
            }

            result.Descriptions = Array.AsReadOnly(descriptions);
            if (hasValues)
                result.Values = Array.AsReadOnly(values);

            // The flags byte exists only in the valued form, and a filtered enumeration is
            // rejected after the whole list has been read.
            if (hasValues)
            {
                result.Flags = (EnumerationFlags)ReadByte();
                if ((result.Flags & EnumerationFlags.Filtered) == EnumerationFlags.Filtered)
                    throw new System.NotSupportedException("Unsupported filtered SCXEUINFO returned for method parameter");
            }

            return result;
        }

        /// <summary>
        /// A trend is a display name followed by a specification string.
        /// </summary>
        TrendDetails ReadTrendDetails()
        {
            var result = new TrendDetails();
            result.DisplayName = ReadString();
            result.Specification = ReadString();
            return result;
        }

        /// <summary>
        /// A link is a display name followed by a full object record, including that object's
        /// aggregates and alarm conditions.
        /// </summary>
        LinkDetails ReadLinkDetails()
        {
            LinkDetails result = new LinkDetails();
            result.DisplayName = ReadString();
            result.Details = ReadObjectDetails();
            return result;
        }

        /// <summary>
        /// Base codes are sequential numbers, not bits, so only DB_ARRAY can be combined with them.
        /// </summary>
        [Flags]
        enum FieldType
        {
            DB_BYTE = 0,
            DB_WORD = 1,
            DB_LONG = 2,
            DB_FLOAT = 3,
            DB_DOUBLE = 4,
            DB_REF = 5,
            DB_STRING = 6,
            DB_BOOL = 7,
            DB_VARIANT = 8,
            DB_TIME = 9,
            DB_COLOUR = 10,
            DB_STRING_STL = 11,
            DB_UWORD = 12,
            DB_ULONG = 13,
            DB_AOI_REF = 14,

            /// <summary>
            /// Set alongside a base code to mark an array of that type, for example 0x1006 for a
            /// string array.
            /// </summary>
            DB_ARRAY = 0x1000
        }
    }
}
