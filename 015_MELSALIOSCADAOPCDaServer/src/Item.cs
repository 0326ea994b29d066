/*
 * Binds one OPC DA item to a platform tag and keeps an OpcItemState snapshot that is refreshed
 * from subscription callbacks, direct reads and property setters. Activating attaches
 * ValueChangedHandler and registers the subscription proxy with the tag proxy; deactivating
 * reverses both and marks the state out of service. Changing update rate or deadband rebuilds the
 * subscription through UpdateSubscription. Tag values reach State through
 * GetItemStateFromTagValue, called from the LastUpdate setter or a failed direct read, and an
 * index from TryParseIndex narrows array tags to one element.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;
using Torleren.Platform.Logging;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    partial class Item : IItem, IDisposable
    {
        private readonly string _itemIdentifier;
        /// <summary>
        /// -1 uses the whole tag value; 0 or more selects that element when the value is an array
        /// and the index is within its size.
        /// </summary>
        private readonly int _itemIndex = -1;
        private uint _itemServerHandle;
        private uint _itemClientHandle;
        private uint _serverGroupHandle;
        private readonly uint _opcServerHandle;
        private VarEnum _requestedVariantType;
        private TypeCode _requestedDataType;
        private uint _updateRate;
        private float _percentDeadband;
        private AccessRights _accessRights = AccessRights.OpcReadable | AccessRights.OpcWritable;
        private bool _active;
        private readonly ITagProxy _tagProxy;
        private readonly ISubscriptionProxyFactory _subscriptionProxyFactory;
        /// <summary>
        /// Not readonly because UpdateSubscription replaces it with a proxy built for the new rate
        /// and deadband.
        /// </summary>
        private ISubscription _subscriptionProxy;
        private readonly IPsiOpcConverter _psiConvertor;
        private readonly ICultures _cultures;
        private CultureInfo _culture;
        /// <summary>
        /// Last tag value accepted into State; ValueChangedHandler compares against it to decide
        /// whether ValueUpdated fires.
        /// </summary>
        private TagValue _lastUpdate;
        private IServerDiagnosticsInternal _serverDiagnostics;

        /// <summary>
        /// Builds the item's own subscription proxy, seeds State with a null value whose quality
        /// reflects the requested activation, and subscribes only when active; _lastUpdate stays
        /// default until the first accepted update.
        /// </summary>
        public Item(string itemIdentifier, int itemIndex, uint opcServerHandle, uint itemClientHandle, uint serverGroupHandle, VarEnum variantType, TypeCode dataType, int locale, uint updateRate, float percentDeadband, bool active, ITagProxy tagProxy, ISubscriptionProxyFactory subscriptionProxyFactory, IPsiOpcConverter psiConvertor, ICultures cultures, IServerDiagnosticsInternal serverDiagnostics)
        {
            _itemIdentifier = itemIdentifier;
            _itemIndex = itemIndex;
            _opcServerHandle = opcServerHandle;
            _itemClientHandle = itemClientHandle;
            _serverGroupHandle = serverGroupHandle;
            _requestedVariantType = variantType;
            _requestedDataType = dataType;
            _updateRate = updateRate;
            _percentDeadband = percentDeadband;
            _tagProxy = tagProxy;
            _subscriptionProxyFactory = subscriptionProxyFactory;
            _subscriptionProxy = _subscriptionProxyFactory.CreateSubscriptionProxy(_tagProxy, _updateRate, _percentDeadband);
            _psiConvertor = psiConvertor;
            _cultures = cultures;
            _serverDiagnostics = serverDiagnostics;
            _culture = _cultures.GetCultureInfoFromLCID(locale);
            _active = active;

            OpcItemState state = new OpcItemState
            {
                ClientHandle = _itemClientHandle,
                RequestedVariantType = _requestedVariantType,
                Value = new OpcValue(null) { TimeStamp = DateTime.Now.ToFileTimeUtc(), Quality = active ? Torleren.Platform.PSI.Quality.BadWaitingForInitialData.Generic : Torleren.Platform.PSI.Quality.BadOutOfService.Generic}
            };
            
            State = state;

            // Subscribes here directly because the Active setter returns early when the value
            // equals _active, which was just set.
            if (Active)
            {
                _subscriptionProxy.ValueChanged += ValueChangedHandler;
                _tagProxy.AddSubscription(_subscriptionProxy);
            }
        }

        public bool Active
        {
            get { return _active; }
            set
            {
                // Setting the current value again does nothing, so this setter neither attaches
                // the handler twice nor removes the proxy twice.
                if (value == _active) return;

                _active = value;

                if (_active)
                {
                    _subscriptionProxy.ValueChanged += ValueChangedHandler;   
                    _tagProxy.AddSubscription(_subscriptionProxy);
                    var state = State;
                    // Only the quality changes here; the value and timestamp from before stay in
                    // State until the next accepted update.
                    state.Value.Quality = Quality.BadWaitingForInitialData.Generic;
                    State = state;
                }
                else
                {
                    _subscriptionProxy.ValueChanged -= ValueChangedHandler;
                    // Forgets the last accepted value so that, after reactivation, the first
                    // callback is compared against a default value instead of the one from before
                    // deactivation.
                    _lastUpdate = new TagValue();
                    _tagProxy.RemoveSubscription(_subscriptionProxy);
                    var state = State;
                    state.Value.Quality = Quality.BadOutOfService.Generic;
                    State = state;
                }
            }
        }

        public string ItemID
        {
            get { return _itemIdentifier; }
        }

        public TypeCode DataType
        {
            get
            {
                var dataType = TypeCode.Empty;

                if (_tagProxy == null) return dataType;

                var properties = _tagProxy.Properties;

                if (properties == null) return dataType;

                TagProperty tagProperty;
                
               if (properties.TryGetValue(PropertyId.NativeDataType, out tagProperty))
                {
                    dataType = tagProperty.Value.TypeInformation;
                }

                return dataType;
            }
        }

        public VarEnum RequestedVariantType
        {
            get { return _requestedVariantType; }
            set
            {
                _requestedVariantType = value;
                var state = State;
                // Mirrored into State so readers of the snapshot see the requested type;
                // RequestedDataType has no such copy.
                state.RequestedVariantType = _requestedVariantType;
                State = state;
            }
        }

        public TypeCode RequestedDataType
        {
            get { return _requestedDataType; }
            set { _requestedDataType = value; }
        }

        public uint UpdateRate
        {
            get { return _updateRate; }
            set
            {
                _updateRate = value;
                UpdateSubscription();
            }
        }

        public float Deadband
        {
            get { return _percentDeadband; }
            set
            {
                _percentDeadband = value;
                UpdateSubscription();
            }
        }

        public OpcItemState State { get; private set; }

        public uint ClientHandle
        {
            get { return _itemClientHandle; }
            set
            {
                _itemClientHandle = value;
                var state = State;
                state.ClientHandle = _itemClientHandle;
                State = state;
            }
        }

        public uint ServerHandle
        {
            get { return _itemServerHandle; }
            set { _itemServerHandle = value; }
        }

        public int Locale
        {
            get { return _culture.LCID; }
            // A new locale affects later conversions only; the current State is not reconverted.
            set { _culture = _cultures.GetCultureInfoFromLCID(value); }
        }

        public AccessRights AccessRights
        {
            get { return _accessRights; }
            set { _accessRights = value; }
        }

        /// <summary>
        /// The clone shares the tag proxy, subscription factory and services but gets its own
        /// subscription proxy and fresh State; ServerHandle and AccessRights are not passed, so it
        /// starts with handle 0 and read/write rights.
        /// </summary>
        public IItem Clone(uint serverGroupHandle)
        {
            return new Item(_itemIdentifier, _itemIndex, _opcServerHandle, _itemClientHandle, serverGroupHandle, _requestedVariantType, _requestedDataType, _culture.LCID, _updateRate, _percentDeadband, _active, _tagProxy, _subscriptionProxyFactory, _psiConvertor, _cultures, _serverDiagnostics);
        }

        public IterativeTask<OpcItemState> DirectRead(ITaskQueue taskQueue)
        {
            return new IterativeTask<OpcItemState>(taskQueue, IterativeDirectRead);
        }

        public IterativeTask<OpcError> Write(ITaskQueue taskQueue, OpcItemVQT value)
        {
            return new IterativeTask<OpcError>(taskQueue, x => IterativeWrite(x, value));
        }

        private IEnumerator<ITask> IterativeDirectRead(IterativeTask<OpcItemState> parentTask)
        {
            // Reads the whole tag; an indexed item takes its one element, as in ValueChangedHandler.
            var readtask = _tagProxy.TagRead("");
            yield return readtask;

            var tagValue = readtask.Prop1; 
            // Non-array values and out-of-range indexes fall back to the whole tag value; for
            // example index 5 on a three-element array converts the full array.
            if (_itemIndex >= 0 && tagValue.Value != null && tagValue.Value.IsArray && _itemIndex < tagValue.Value.ArraySize)
                tagValue = new TagValue(tagValue.Value.GetAsIPSIValue(_itemIndex), tagValue.Quality, tagValue.Timestamp, tagValue.QualityTimestamp, tagValue.ValueTimestamp);
            var response = GetItemStateFromTagValue(tagValue);
            response.Error = _psiConvertor.GetOpcErrorFromQuality(tagValue.Quality);

            // The tag timestamp is cast to long for the read counter, keyed by server, group and
            // item handles.
            _serverDiagnostics.IncrementReadCount((long)tagValue.Timestamp, _opcServerHandle, _serverGroupHandle, _itemServerHandle);

            // On success the LastUpdate setter converts tagValue again into State and remembers
            // it; on failure State takes the response directly while _lastUpdate keeps the
            // previous value for the next callback's comparison.
            if (response.Error == OpcError.S_OK)
            {
                LastUpdate = tagValue;
            }
            else
            {
                State = response;
            }
            parentTask.Prop1 = State;
        }

        /// <summary>
        /// Converts with the item's culture; cast, format and overflow failures become
        /// OPC_E_BADTYPE with Value left at its default, while any other exception propagates.
        /// </summary>
        private OpcItemState GetItemStateFromTagValue(TagValue tagValue)
        {
            var state = new OpcItemState
                            {
                                ClientHandle = _itemClientHandle,
                                RequestedVariantType = _requestedVariantType
                            };
            try
            {
                state.Value = _psiConvertor.CreateOpcValue(tagValue, _culture);
                state.Error = OpcError.S_OK;
            }
            catch (Exception e)
            {
                if (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    state.Error = OpcError.OPC_E_BADTYPE;
                }
                else
                {
                    throw;
                }
            }
            return state;
        }

        /// <summary>
        /// Counts each notification, logs it when enabled, drops null values, narrows arrays to the
        /// item's element, and updates State and raises ValueUpdated only when value or quality
        /// changed.
        /// </summary>
        private void ValueChangedHandler(ISubscription subscription)
        {
            // update diag counter
            _serverDiagnostics.IncrementUpdateCount((long)subscription.Value.Timestamp, _opcServerHandle, _serverGroupHandle, _itemServerHandle);

            if (Logger.ShouldLog(20, TraceEventType.Information, "OpcDaDataCallback"))
            {
                var valueStr = string.Format("Value {0}", ((subscription.Value.Value == null) ? "doesn't exist!" : "exists."));
                var msg = string.Format("ValueChangedHandler(\"{0}\") Group=0x{1:X} {2}", subscription.TagElemRef.TagName, _serverGroupHandle, valueStr);
                Logger.Write(msg, 20, TraceEventType.Information, "OpcDaDataCallback");
            }

            var tagValue = subscription.Value;
            
            if (tagValue.Value == null)
            {
                // A null value is counted in diagnostics but leaves State and _lastUpdate
                // untouched.
                return;
            }

            TagValue valueToUse = new TagValue();

            if (tagValue.Value.IsArray && _itemIndex >= 0)
            {
                // When the index is past the end the error is logged and valueToUse stays a
                // default TagValue, which still goes through the change check below.
                if (_itemIndex >= subscription.Value.Value.ArraySize)
                {
                    var err = string.Format("ValueChangedHandler(\"{0}[{1}]\") Group=0x{2:X} Index beyond ArraySize; {3}",
                                        subscription.TagElemRef.TagName, _itemIndex.ToString(), _serverGroupHandle,
                                        subscription.Value.Value.ArraySize.ToString());
                    Logger.Write(err, 0, TraceEventType.Error, "OpcDaDataCallback");
                }
                else
                {
                    var atomic = (new Func<IPSIValue, int, IPSIValue>((writeValue, index) => writeValue.GetAsIPSIValue(index)))(subscription.Value.Value, _itemIndex);
                        valueToUse = new TagValue(atomic, subscription.Value.Quality, subscription.Value.Timestamp, subscription.Value.QualityTimestamp, subscription.Value.ValueTimestamp);
                }
            }
            else
            {
                // A non-array value is used whole even when an index was parsed.
                valueToUse = subscription.Value;
            }

            // Updates that differ only in timestamps change nothing and raise no event.
            if (LastUpdate.Value != valueToUse.Value || LastUpdate.Quality != valueToUse.Quality)
            {
                LastUpdate = valueToUse;
                // raise RaiseDataChangeEvent
                if (ValueUpdated != null)
                {
                    // Raised after the LastUpdate setter has refreshed State, so handlers see the
                    // new snapshot.
                    ValueUpdated(this);
                }
            }
        }

        private void UpdateSubscription()
        {
            // Deactivating first detaches the handler and removes the old proxy before the field
            // is overwritten; reactivation registers the new proxy and resets quality to waiting
            // for initial data. An inactive item only gets its proxy replaced.
            var wasActive = Active;
            if (wasActive)
            {
                Active = false;
            }
            _subscriptionProxy = _subscriptionProxyFactory.CreateSubscriptionProxy(_tagProxy, _updateRate, _percentDeadband);
            Active = wasActive;
        }

        /// <summary>
        /// State is rebuilt before _lastUpdate is stored, so if conversion throws an unhandled
        /// exception the remembered value stays as it was.
        /// </summary>
        private TagValue LastUpdate
        {
            get { return _lastUpdate; }
            set
            {
                State = GetItemStateFromTagValue(value);
                _lastUpdate = value;
            }
        }

        public event Action<IItem> ValueUpdated;
        
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Active = false;
            }
        }

        ~Item()
        {
            Dispose(true);
        }

        /// <summary>
        /// Splits a trailing [n] index off an item ID. "Pump[3]" gives "Pump", 3, true; "Pump" or
        /// "[3]" give the ID unchanged, -1, true; "Pump[x]", "Pump[]" and "Pump[3]x" give false;
        /// "Pump[-1]" returns true but keeps the full ID and -1.
        /// </summary>
        public static bool TryParseIndex(string itemId, out string itemIdNoIndex, out int itemIndex)
        {
            bool parseOk = false;

            itemIdNoIndex = itemId;
            itemIndex = -1;

            var start = itemId.IndexOf('[');
            if (start > 0)
            {
                var end = itemId.IndexOf(']', start + 1);
                // The closing bracket must be the last character and enclose at least one
                // character; a missing bracket yields -1 and fails this test.
                if (end == (itemId.Length - 1) && (end - (start + 1)) > 0)
                {
                    var indexStr = itemId.Substring(start + 1, end - (start + 1));
                    int index = -1;
                    parseOk = int.TryParse(indexStr, out index);
                    
                    if (parseOk && index >= 0)
                    {
                        itemIdNoIndex = itemId.Substring(0, start);
                        itemIndex = index;
                    }
                }
            }
            else
            {
                parseOk = true;
            }
            return parseOk;
        }
        #endregion
    }
}
