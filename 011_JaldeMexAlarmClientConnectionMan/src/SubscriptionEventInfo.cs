using Opc.Ae;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Used by subscription event and provide a reference to recno and 
    /// contain the event type and message of the event.
    /// </summary>
    public class SubscriptionEventInfo
	{
		/// <summary>
		/// The record number reference of the event.
		/// </summary>
		public int RecNo { get; private set; }

		/// <summary>
		/// The type number of the alarm.
		/// </summary>
		public short TypeNum { get; private set; }

        /// <summary>
        /// The OPC event type.
        /// </summary>
        public EventType EventType { get; private set; }

        /// <summary>
        /// The event's message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// The event's fields.
        /// </summary>
        public System.Collections.Generic.KeyValuePair<string, object>[] Fields { get; private set; }

        /// <summary>
        /// Constructor used to initializing the object.
        /// </summary>
        /// <param name="recNo">The record number reference of the event.</param>
        /// <param name="typeNum">The type number of the alarm.</param>
        /// <param name="eventType">The OPC event type.</param>
        /// <param name="message">The event's message.</param>
        /// <param name="fields">The event's fields.</param>
        public SubscriptionEventInfo(int recNo, short typeNum, EventType eventType, string message, 
            System.Collections.Generic.KeyValuePair<string, object>[] fields)
		{
			// Fields is stored by reference, so later changes to the array are visible to holders
			// of this object.
			RecNo = recNo;
            TypeNum = typeNum;
            EventType = eventType;
            Message = message;
            Fields = fields;
		}
	}
}
