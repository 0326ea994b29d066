using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Torleren.Platform.Logging;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.PSI.Interfaces;
using Torleren.PelnoVik.RuntimeConfiguration;

namespace CSA
{
    /// <summary>
    /// Used in each call and registry event to
    /// contain information about AsyncTask calls
    /// </summary>
    unsafe partial class AsyncTaskBuffer : IDisposable, IEquatable<AsyncTaskBuffer>
    {
        public void* pInst;
        public int tagValue;
        public bool bValueCreated;
        public Operation AsyncOp;
        public TagReference tagRef;
        public string sElementName;

        public enum Operation
        {
            Read = 0,
            ReadProperty = 1,
            Write = 2
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public AsyncTaskBuffer()
        {
            fnCallBack = 0;
            pInst = null;
            // -1 means no tag handle is held; dispose relies on this to skip freeing.
            tagValue = -1;
            bValueCreated = false;
            AsyncOp = Operation.Read;
            tagRef = null;
            sElementName = string.Empty;
        }

        private void disposeCSharp()
        {
            // dispose of unmanaged resources
            dispose();
        }

        /// <summary>
        /// Runs only from the finalizer path, meaning Dispose was never called; it stops in the
        /// debugger and logs an error before freeing the tag.
        /// </summary>
        private void disposeCPlusCLI()
        {
            string msg = null;
            msg = "An AsyncTaskBuffer was disposed in it's finalizer. Your code should explicitly delete the AsyncTaskBuffer object to shut it down correctly";
            Debug.Fail(msg);  // Break into the debugger
            Logger.Write(msg, 0, TraceEventType.Error, "CSAToPSI");
            // dispose of unmanaged resources
            dispose();
        }

        #region Equals methods

        /// <summary>
        /// Overridden Equals
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public override bool Equals(object other)
        {
            // The exact type check keeps a base buffer from equaling a derived one, so the
            // comparison stays symmetric.
            bool ret = other != null && GetType() == other.GetType() && Equals((AsyncTaskBuffer)other);
            return ret;
        }

        /// <summary>
        /// Strongly typed Equals method
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public virtual bool Equals(AsyncTaskBuffer other)
        {
            // Equality covers the callback, the instance pointer and the tag reference only, so
            // two buffers for the same caller and tag match even when their operation or element
            // name differs.
            bool ret = other != null
                && fnCallBack == other.fnCallBack
                && pInst == other.pInst
                && tagRef == other.tagRef;
            return ret;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Mixes the callback, the instance pointer and the cluster and tag names; tagRef must
            // not be null here, or hashing throws even though Equals accepts two null references
            // as equal.
            return (int)fnCallBack ^ (int)pInst ^ tagRef.ClusterName.GetHashCode() ^ tagRef.TagName.GetHashCode();
        }

        #endregion

        /// <summary>
        /// Dispose of any unmanaged resources inside here (not the object itself)
        /// </summary>
        private void dispose()
        {
            // The tag is freed only when this buffer created it and still holds a handle;
            // resetting to -1 makes a second dispose do nothing.
            if (bValueCreated && tagValue != -1)
            {
                KernelApi.FreeTag(KernelApi.InstanceHandle(), tagValue);
                tagValue = -1;
            }
        }

        /// <summary>
        /// Dispose of the resources held by this buffer
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // disposing is true from an explicit Dispose and false from finalization, which picks
            // the path that also reports the missed Dispose.
            if (disposing)
            {
                disposeCSharp();
            }
            else
            {
                disposeCPlusCLI();
            }
        }

        /// <summary>
        /// Dispose of the current instance
        /// </summary>
        public void Dispose()
        {
            // Call Dispose method
            Dispose(true);
            // Take yourself off the Finalization queue to prevent 
            // finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

    }

    /// <summary>
    /// Used in each call and registry event to
    /// contain information about SubsEvent calls
    /// </summary>
    unsafe partial class SubsEventBuffer
    {
        public int hSubscription;
        public SubsEvent eventType;
        public void* pInst;
        public SubscriptionProxy subscriptionProxy;

        #region Equals methods

        /// <summary>
        /// Overridden Equals
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public override bool Equals(object other)
        {
            bool ret = other != null && GetType() == other.GetType() && Equals((SubsEventBuffer)other);
            return ret;
        }
        
        /// <summary>
        /// Strongly typed Equals method
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public virtual bool Equals(SubsEventBuffer other)
        {
            // The event type is part of equality, so one subscription registered for two events
            // gives two distinct buffers.
            bool ret = other != null
                && fnCallBack == other.fnCallBack
                && pInst == other.pInst
                && hSubscription == other.hSubscription
                && eventType == other.eventType;
            return ret;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Must combine the same fields that Equals compares so equal buffers hash alike.
            return (int)fnCallBack ^ (int)pInst ^ hSubscription ^ (int)eventType;
        }

        #endregion
    };

    /// <summary>
    /// Used in each call and registry event to contain information about TagBrowse calls
    /// </summary>
    class TagBrowseBuffer : IEquatable<TagBrowseBuffer>
    {
        public int SessionHandle;
        public int CodeHandle;
        public static int SessionHandleCounter = 0;

        public enum Operation
        {
            Open = 0,
            Close = 1,
            First = 2,
            Next = 3,
            Prev = 4
        }
        public Operation AsyncOp;

        /// <summary>
        /// The default constructor initializes an instance with known values.
        /// </summary>
        public TagBrowseBuffer()
        {
            // -1 marks a buffer with no session yet; GenerateSessionHandle never returns a value
            // below 1.
            this.AsyncOp = Operation.Open;
            SessionHandle = -1;
        }

        #region Equals methods

        /// <summary>
        /// Overridden Equals
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public override bool Equals(object other)
        {
            bool ret = other != null && GetType() == other.GetType() && Equals((TagBrowseBuffer)other);
            return ret;
        }

        /// <summary>
        /// Strongly typed Equals method
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public virtual bool Equals(TagBrowseBuffer other)
        {
            // Only the session handle decides equality, so this must stay in step with
            // GetHashCode, which returns the same handle.
            return other != null
                && (this.SessionHandle == other.SessionHandle);
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return this.SessionHandle;
        }

        #endregion

        //Generate a session handle by incrementing the current Session handle counter
        public static int GenerateSessionHandle()
        {
            // The counter is static and shared by all browse sessions; it is not synchronized, so
            // concurrent callers can receive the same handle.
            TagBrowseBuffer.SessionHandleCounter++;
            //Check for Apphandle overflow and loop back if required
            if (TagBrowseBuffer.SessionHandleCounter <= 0)
                TagBrowseBuffer.SessionHandleCounter = 1;

            return TagBrowseBuffer.SessionHandleCounter;
        }
   };
    /// <summary>
    /// class for converting PSI structs to .Net TagTypes
    /// </summary>
    public partial class LocalTagDefinitionWrapper : IDisposable
    {
        RuntimeDatabaseWrapper _localVarsRDB;
        Dictionary<String, String> _typeStringsDictionary;
        Boolean _bDefaultSliderScale;
        ScaleWrapper _scaleWrapper;
        /// <summary>
        ///  Constructor
        /// </summary>
        protected LocalTagDefinitionWrapper()
        {
            _localVarsRDB = new RuntimeDatabaseWrapper("_LOCVAR");
            // Maps a local-variable type name to a .NET type name; an empty type string falls back
            // to Int16, the same as INT.
            _typeStringsDictionary = new Dictionary<string, string>  {  {"DIGITAL", "Boolean"}, 
                                                                        {"INT", "Int16"},
                                                                        {"REAL", "Double"},
                                                                        {"BCD", "Int16"},
                                                                        {"LONG", "Int32"},
                                                                        {"LONGBCD", "Int32"},
                                                                        {"STRING", "String"},
                                                                        {"BYTE", "Byte"},
                                                                        {"UINT", "UInt16"},
                                                                        {"ULONG", "UInt32"},
                                                                        {"", "Int16"},
                                                                        };
            // Reads the General section's DefaultSliderScale parameter, defaulting to false when
            // it is not set.
            _bDefaultSliderScale = TorlerenParameterWrapper.GetEnvBoolean("General", "DefaultSliderScale", false);
            // The scale wrapper is built after the slider-scale setting is read, so both are ready
            // before any record is converted.
            _scaleWrapper = new ScaleWrapper();
        }

        private void disposeCSharp()
        {
            // Only drops the reference; no close call is made here, so Close should be called
            // before disposing.
            _localVarsRDB = null;
        }

        /// <summary>
        /// Open the local variables runtime database
        /// </summary>
        /// Returns true on success.
        protected bool Open()
        {
            return _localVarsRDB.Open();
        }

        /// <summary>
        /// Close the local variables runtime database
        /// </summary>
        /// Returns true on success.
        protected bool Close()
        {
            return _localVarsRDB.Close();
        }

        /// <summary>
        /// Fetches the first record from the local variables database after Open has been called.
        /// </summary>
        /// <param name="tagDefinition"></param>
        /// <returns>
        /// Returns true if successful. Returns false in the case that there are no records in the database or an error has occurred
        /// </returns>
        protected unsafe bool GetFirstRecord(LocalTagDefinition* tagDefinition)
        {

            // False here means either an empty database or a failed read; tagDefinition is left
            // untouched in both cases.
            if (!(_localVarsRDB.GetFirstRecord() == true))
                return (false);

            // tagDefinition must point to writable memory owned by the caller; it is filled only
            // after the cursor has moved.
            BuildRecordData(tagDefinition);

            return (true);

        }

        /// <summary>
        /// Gets the data of the variable tag requested after the first has been queried. Will be called iteratively
        /// to get all local variable tags paramaterized by GetFirstRecord. 
        /// </summary>
        /// <param name="tagDefinition"></param>
        /// <returns>True on success, false in all other cases</returns>

        protected unsafe bool GetNextRecord(LocalTagDefinition* tagDefinition)
        {

            // Only -1 counts as the end or an error; any other return value is treated as a record
            // that was read.
            if ((_localVarsRDB.GetNextRecord() == -1))
                return (false);

            BuildRecordData(tagDefinition);

            return (true);
        }

        // IDisposable

        /// <summary>
        /// Dispose method
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                disposeCSharp();
            }
        }

        /// <summary>
        /// Do implicit Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);  // Finalization is now unnecessary
        }

    };
}
