using System;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Provides concrete implementation of alarm server commands for Ack, Disable, 
    /// Enable, AddComment, Delete, and AddEvent.
    /// </summary>
    internal class AlarmCommand : IAlarmCommand
    {
        /// <summary>
        /// Every command method hands this same instance to the session, so all calls on one
        /// AlarmCommand share one connection and schema.
        /// </summary>
        private IUserConnectionSession _session;

        /// <summary>
        /// Retrieve the AlarmCommandType associated with this command
        /// </summary>
        public AlarmCommandType TypeofCommand { get; private set; }

        /// <summary>
        /// The AlarmFilter associated to the command
        /// </summary>
        public IAlarmFilter Filter { get; private set; }

        /// <summary>
        /// The unique identification associated with the Record
        /// </summary>
        /// <remarks>
        /// This is not part of the filter.
        /// </remarks>
        public string RecordId { get; private set; }

        /// <summary>
        /// The unique identifier associated with the summary event
        /// </summary>
        /// <remarks>
        /// This is not part of the filter, this is the unique identifier of the summary event to delete.
        /// </remarks>
        public long SummaryId { get; private set; }

        /// <summary>
        /// The descriptive comment to be added to the comments log for a particular event.
        /// </summary>
        public string Comment { get; private set; }

        /// <summary>
        /// The time that describes when the event occurred.
        /// </summary>
        /// <remarks> 
        /// This will differ from the current time that the event is being added to the server historical database.      
        /// </remarks>
        public DateTimeOffset Time { get; private set; }

        /// <summary>
        /// The descriptive message of the event to add to the alarm server
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// The source tag for this event.
        /// </summary>
        public string Tag { get; private set; }

        /// <summary>
        /// This constructor will define the required connection information for the command to access the 
        /// Alarm / Event server.  This object is used to attain access to the correct schema / database of
        /// the server.
        /// </summary>
        public AlarmCommand(IUserConnectionSession session)
        {
            // The session is required up front because every command method calls into it with no
            // further null check.
            if (session == null)
            {
                // The single argument here is taken as the parameter name, so the exception text
                // shows this sentence where a parameter name is expected.
                throw new ArgumentNullException("Session cannot be null");
            }
            _session = session;
        }

        /// <summary>
        /// This method will invoke the Acknowledge command on the alarm server.  This method will differ from a synchronous call
        /// as the message is placed on this objects Client FifoQueue while it waits for 
        /// the response.  Upon recieving the response the user has the opportunity to register a Callback
        /// to be invoked when the message has been completed.  If the Callback method is not registered wit this
        /// object then the order of execution matters which based on how the IAlarmServerConnection object is being used.
        /// </summary>
        /// <param name="filter">The filter to describe which records are to be Acknowledged, can possibly be empty
        /// to represent all records or alarms on the server for it's currently connected schema</param>
        public ITask<CommandStatus> Acknowledge(IAlarmFilter filter)
        {
            // Type and filter are set on this instance before it is passed to the session, so the
            // session reads them as properties of the command object itself.
            TypeofCommand = AlarmCommandType.Ack;
            this.Filter = filter;
            // The command object is mutable and reused, so calling another command method before
            // the session has read this one replaces the type and filter it will see.
            return _session.ExecuteCommand(this);
        }

        /// <summary>
        /// This method will invoke the Diable command on the alarm server.  This method will differ from a synchronous call
        /// as the message is placed on this objects Client FifoQueue while it waits for 
        /// the response.  Upon recieving the response the user has the opportunity to register a Callback
        /// to be invoked when the message has been completed.  If the Callback method is not registered wit this
        /// object then the order of execution matters which based on how the IAlarmServerConnection object is being used.
        /// </summary>
        /// <param name="filter">The filter to describe which records are to be Disable, 
        /// can possibly be empty to represent all records or alarms on the server for it's 
        /// currently connected schema.</param>
        public ITask<CommandStatus> Disable(IAlarmFilter filter)
        {
            // The disable command follows the same pattern as acknowledge: set the type and filter
            // first, then hand this instance to the session.
            TypeofCommand = AlarmCommandType.Disable;
            Filter = filter;
            return _session.ExecuteCommand(this);
        }

        /// <summary>
        /// This method will invoke the Enable command on the alarm server.  This method will differ from a synchronous call
        /// as the message is placed on this objects Client FifoQueue while it waits for 
        /// the response.  Upon recieving the response the user has the opportunity to register a Callback
        /// to be invoked when the message has been completed.  If the Callback method is not registered wit this
        /// object then the order of execution matters which based on how the IAlarmServerConnection object is being used.
        /// </summary>
        /// <param name="filter">The filter to describe which records are to be Enable,
        /// can possibly be empty to represent all records or alarms on the server for it's 
        /// currently connected schema.</param>
        public ITask<CommandStatus> Enable(IAlarmFilter filter)
        {
            // The enable command follows the same pattern, so the type and filter must be assigned
            // before ExecuteCommand reads them.
            TypeofCommand = AlarmCommandType.Enable;
            Filter = filter;
            return _session.ExecuteCommand(this);
        }

        /// <summary>
        /// This method will invoke the Add comment command on the alarm server.  
        /// This method will differ from a synchronous call
        /// as the message is placed on this objects Client FifoQueue while it waits for 
        /// the response.  Upon recieving the response the user has the opportunity to register a Callback
        /// to be invoked when the message has been completed.  If the Callback method is not registered wit this
        /// object then the order of execution matters which based on how the IAlarmServerConnection object is being used.
        /// </summary>
        /// <param name="filter">The filter to describe which records are to be commented on, 
        /// can possibly be empty to represent all records or alarms on the server for it's 
        /// currently connected schema.</param>
        /// <param name="recordId">The unique identifier of the record to be commented on.</param>
        /// <param name="comment">The string message that identifies the comment to be added to the 
        /// specified alarms comments log.</param>
        public ITask<CommandStatus> AddComment(IAlarmFilter filter, string recordId, string comment)
        {
            // The record id and comment are stored beside the filter, not inside it, and they stay
            // on the instance after the call.
            this.TypeofCommand = AlarmCommandType.Comment;
            this.Filter = filter;
            // A later acknowledge, enable or disable on the same instance does not clear RecordId
            // or Comment, so earlier values remain visible on the object.
            this.RecordId = recordId;
            this.Comment = comment;
            return this._session.ExecuteCommand(this);
        }

        /// <summary>
        /// This method will invoke the delete command on the alarm server.  This method will differ from 
        /// a synchronous call as the message is placed on this objects Client FifoQueue while it waits for 
        /// the response.  Upon recieving the response the user has the opportunity to register a Callback
        /// to be invoked when the message has been completed.  If the Callback method is not registered wit this
        /// object then the order of execution matters which based on how the IAlarmServerConnection object is being used.
        /// </summary>
        /// <param name="filter">The filter to describe which records are to be deleted, 
        /// can possibly be empty to represent all records or alarms on the server for it's 
        /// currently connected schema.</param>
        /// <param name="summaryId">The unique identifier that represents a Record for the specified query filter</param>
        public ITask<CommandStatus> Delete(IAlarmFilter filter, long summaryId)
        {
            // SummaryId names the single summary event to delete and is kept apart from the
            // filter.
            TypeofCommand = AlarmCommandType.Delete;
            Filter = filter;
            // The value is left in place after the call, so a later command type on the same
            // instance still carries the old SummaryId.
            SummaryId = summaryId;
            return _session.ExecuteCommand(this);
        }

        /// <summary>
        /// This method will invoke the add event command on the alarm server.  This method will differ from 
        /// a synchronous call as the message is placed on this objects Client FifoQueue while it waits for 
        /// the response.  Upon recieving the response the user has the opportunity to register a Callback
        /// to be invoked when the message has been completed.  If the Callback method is not registered wit this
        /// object then the order of execution matters which based on how the IAlarmServerConnection object is being used.
        /// </summary>
        /// <param name="filter">The filter associated with the event to add, 
        /// can possibly be empty to represent all records or alarms on the server for it's 
        /// currently connected schema.</param>
        /// <param name="time">The time that event occurred, not the current fransmission time.</param>
        /// <param name="message">The descriptive message of the event to add to the alarm server.</param>
        /// <param name="tag">The source identifying value for the event added to the alarm server.</param>
        public ITask<CommandStatus> AddEvent(IAlarmFilter filter, DateTimeOffset time, string message, string tag)
        {
            // Time is the moment the event occurred, supplied by the caller, not the moment of
            // sending; it is stored unchanged.
            TypeofCommand = AlarmCommandType.Event;
            Filter = filter;
            Time = time;
            // The message and tag are assigned before execution so the session can read every
            // event field from this one object.
            Message = message;
            Tag = tag;
            // Unlike the other commands, the event command sets three extra properties, all of
            // which must be set before this call.
            return _session.ExecuteCommand(this);
        }
    }
}
