/*
 * Carries a subscription notification's updated rows, removed rows and notification type as
 * public, settable fields.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class SubscriptionEventArgs : EventArgs
    {
        public IEnumerable<System.Data.DataRow> UpdatedEvents;
        public IEnumerable<System.Data.DataRow> RemovedEvents;
        public SubscriptionEventNotifyType NotifyType;   
    }
}
