/*
 * Routes tag-change notifications from native code to the alarm inputs that subscribed to them. A
 * static Notify wraps a native message in an AlarmVarNotification, builds a lowercase
 * "tag.cluster" key and hands the notification to every AlarmVarNotifyQueue listed under that key.
 * A queue that holds a matching AlarmInputNotified enqueues the notification and has the input
 * raise StateChanged; a queue without one releases it. An input joins its queue through Subscribe,
 * and matching notifications are later taken from the queue head by ReadData. The key-to-queues
 * map is static and shared by all queues, while each queue keeps its own key-to-input map.
 */
using System;
using System.Collections.Generic;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmVarNotification : IDisposable
    {
        /// <summary>
        /// Native message owned by this object; Cleanup deletes it and sets the field to null.
        /// </summary>
        private unsafe ALM_NOTIFY_VAR_MSG_EX* m_pNotifyMsg;
        private unsafe sbyte* m_cluster;
        private unsafe sbyte* m_tag;

        public unsafe ALM_NOTIFY_VAR_MSG_EX* pNotifyMsg
        {
            get 
            {
                return m_pNotifyMsg;
            }
        }

        public unsafe sbyte* Cluster
        {
            get 
            {
                return m_cluster;
            }
        }

        public unsafe sbyte* Tag
        {
            get 
            {
                return m_tag;
            }
        }

        /// <summary>
        /// Returns true when the other notification has the same cluster and tag pointers and an
        /// equal stTimeStamp. Pointers are compared, not string contents, and a null argument gives
        /// false.
        /// </summary>
        public unsafe bool op_Equality(AlarmVarNotification that)
        {
            bool ret;

            if (that == null
                || m_cluster != that.m_cluster
                || m_tag != that.m_tag
                || m_pNotifyMsg->stTimeStamp != that.m_pNotifyMsg->stTimeStamp)
            {
                ret = false;
            }
            else
            {
                ret = true;
            }

            return ret;
        }



        private void Destroy()
        {
            this.Cleanup();
        }

        /// <summary>
        /// The null check and reset make repeated calls harmless: the message is deleted once, and
        /// later calls find null and do nothing.
        /// </summary>
        private unsafe void Cleanup()
        {
            if (m_pNotifyMsg != null)
            {
                NativeFunctions.delete(m_pNotifyMsg);
                m_pNotifyMsg = null;
            }
        }

        /// <summary>
        /// Both branches end in Cleanup, so the native message is released whether disposing is
        /// true or false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Destroy();
            }
            else
            {
                this.Cleanup();
            }
        }

        #region IDispose Members
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    public partial class AlarmInputNotified : IAlarmInput, IDisposable
    {
        /// <summary>
        /// Result element; Cleanup deletes it and sets the field to null.
        /// </summary>
        private unsafe ELEMENT* m_pElement;
        /// <summary>
        /// Lone tag reference that supplies bNot. SubscribeTransfer replaces it and NotOperator
        /// reads it.
        /// </summary>
        private unsafe LONETAGREF* m_pLoneTagRef;
        /// <summary>
        /// Queue this input registers with; it must be non-null whenever Subscribe or Unsubscribe
        /// changes the registration.
        /// </summary>
        private AlarmVarNotifyQueue m_queue;
        private unsafe sbyte* m_tag;
        private unsafe sbyte* m_cluster;
        /// <summary>
        /// Guards Subscribe and Unsubscribe so the input is registered with its queue at most once,
        /// since the queue's key map throws on a second Add of the same key.
        /// </summary>
        private bool m_subscribed;

        public virtual event IAlarmInput.StateChangedHandler StateChanged;

        protected virtual void RaiseStateChanged(IAlarmInput input)
        {
            IAlarmInput.StateChangedHandler handler = StateChanged;
            if (handler != null)
            {
                handler(input);
            }
        }

        #region Finalizer Code

        private unsafe void Cleanup()
        {
            NativeFunctions.delete(this.m_pElement);
            this.m_pElement = null;
        }

        /// <summary>
        /// Only the disposing path releases the element; with disposing false nothing is freed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public unsafe sbyte* Tag
        {
            get
            {
                sbyte* ret = m_tag;
                return m_tag;
            }
        }

        public unsafe sbyte* Cluster
        {
            get
            {
                sbyte* ret = m_cluster;
                return m_cluster;
            }
        }
        #region IAlarmInput Members

        /// <summary>
        /// pollTime and deadBand are not used, because delivery comes from queue notifications
        /// rather than polling.
        /// </summary>
        public virtual void Subscribe(int pollTime, double deadBand)
        {
            if (!m_subscribed)
            {
                m_subscribed = true;
                m_queue.RegisterInput(this);
            }
        }

        public virtual void Unsubscribe()
        {
            if (m_subscribed)
            {
                m_queue.UnregisterInput(this);
                m_subscribed = false;
            }
        }

        /// <summary>
        /// Order matters: the input leaves its queue under the old state before the lone tag
        /// reference is swapped. It then registers again after Initialize runs.
        /// </summary>
        public virtual unsafe void SubscribeTransfer(void* pLoneTagRef)
        {
            Unsubscribe();
            m_pLoneTagRef = (LONETAGREF*)pLoneTagRef;
            Initialize();
            Subscribe(0,0);
        }

        public virtual unsafe byte NotOperator()
        {
            return m_pLoneTagRef->bNot;
        }

        /// <summary>
        /// Reports 1 while registered with the queue and 0 otherwise.
        /// </summary>
        public virtual int GetSubscriptionCount()
        {
            int rc;
            if (m_subscribed)
            {
                rc = 1;
            }
            else
            {
                rc = 0;
            }
            return rc;
        }
        #endregion

        /// <summary>
        /// The notification argument is not read. Listeners only learn that a change arrived, and
        /// the data itself stays in the queue.
        /// </summary>
        public void Notify(AlarmVarNotification notification)
        {
            this.RaiseStateChanged(this);
            
        }
    }

    public class AlarmVarNotifyQueue
    {
        /// <summary>
        /// Static key-to-queues map shared by every queue. The first constructor call creates it,
        /// and both static Notify methods return early until then.
        /// </summary>
        static Dictionary<string, List<AlarmVarNotifyQueue>> m_clusterAndTagToQueue;
        /// <summary>
        /// Per-queue map from key to the single input registered under it.
        /// </summary>
        private Dictionary<string, AlarmInputNotified> m_clusterAndTagToInput;
        private Queue<AlarmVarNotification> m_queue;

        public AlarmVarNotifyQueue()
        {
            m_queue = new Queue<AlarmVarNotification>();
            m_clusterAndTagToInput = new Dictionary<string, AlarmInputNotified>();
            
            if (m_clusterAndTagToQueue == null)
            {
                m_clusterAndTagToQueue = new Dictionary<string, List<AlarmVarNotifyQueue>>();
            }
        }

        /// <summary>
        /// Adds the input under its key in this queue, where Dictionary.Add throws if the key is
        /// already present. It then adds this queue to the shared list for that key, creating the
        /// list on first use.
        /// </summary>
        public unsafe void RegisterInput(AlarmInputNotified input)
        {
            string key = null;
            List<AlarmVarNotifyQueue> lqueues = null;

            key = GenerateKey(input.Cluster, input.Tag);

            m_clusterAndTagToInput.Add(key, input);

            if (!m_clusterAndTagToQueue.TryGetValue(key, out lqueues))
            {
                lqueues = new List<AlarmVarNotifyQueue>();
                m_clusterAndTagToQueue.Add(key, lqueues);
            }
            lqueues.Add(this);

        }

        public unsafe void UnregisterInput(AlarmInputNotified input)
        {
            string key = null;
            List<AlarmVarNotifyQueue> lqueues = null;
            key = GenerateKey(input.Cluster, input.Tag);

            // The queue leaves the shared list only if the input was registered here; an emptied
            // list stays in the shared map.
            if (m_clusterAndTagToInput.Remove(key) && m_clusterAndTagToQueue.TryGetValue(key, out lqueues))
            {
                lqueues.Remove(this);
            }


        }

        /// <summary>
        /// Only the head of the queue is examined. It is released, dequeued and returned when its
        /// tag and cluster match the input's, compared without case for up to 255 characters.
        /// Otherwise the method returns null and the head stays queued. An empty queue also gives
        /// null.
        /// </summary>
        public unsafe AlarmVarNotification ReadData(AlarmInputNotified input)
        {
            AlarmVarNotification ret = null;

            if (m_queue.Count == 0)
            {
                ret = null;
            }
            else
            {
                AlarmVarNotification notify;

                notify = m_queue.Peek();
                if (NativeFunctions._strnicmp(notify.Tag, input.Tag, 255) == 0 &&
                    NativeFunctions._strnicmp(notify.Cluster, input.Cluster, 255) == 0)
                {
                    // The native release runs on the peeked notification before it is dequeued,
                    // and the object returned is that same notification.
                    NativeFunctions.ReleatelviBexNotification(NativeFunctions.GetAlarmsQueue(), notify);
                    notify = m_queue.Dequeue();

                }
                else
                {
                    notify = null;
                }
                ret = notify;
            }
            return ret;
        }

        /// <summary>
        /// Fans one notification out to every queue listed under its key and logs how many queues
        /// there are; a key with no list is ignored. The same notification object goes to each
        /// queue.
        /// </summary>
        public static unsafe void Notify(short hTran, void* pInst, AlarmVarNotification notification)
        {
            AlarmVarNotifyQueue queue = null;
            List<AlarmVarNotifyQueue> lqueues = null;

            string key = null;


            if (m_clusterAndTagToQueue == null)
            {
                return;
            }

            key = GenerateKey(notification.Cluster, notification.Tag);

            if (m_clusterAndTagToQueue.TryGetValue(key, out lqueues))
            {
                NativeFunctions.LogDebugInfo(NativeFunctions.GetAlarmsQueue(), hTran, pInst, notification, lqueues.Count);

                foreach (AlarmVarNotifyQueue i in lqueues)
                {
                    queue = i;
                    if (queue != null)
                    {
                        queue.Enqueue(notification);
                    }
                }
            }

        }

        /// <summary>
        /// Skips creating the wrapper when no queue has been constructed yet.
        /// </summary>
        public static unsafe void Notify(short hTran, void* pInst, ALM_NOTIFY_VAR_MSG_EX* pNotifyMsg)
        {
            AlarmVarNotification notification = null;
            if (m_clusterAndTagToQueue == null)
            {
                return;
            }

            notification = new AlarmVarNotification(pNotifyMsg);

            AlarmVarNotifyQueue.Notify(hTran, pInst, notification);
        }

        /// <summary>
        /// The key is tag, a dot and cluster, lowercased. For example, tag "Pump1" and cluster
        /// "SiteA" give "pump1.sitea", so keys match regardless of case.
        /// </summary>
        private static unsafe string GenerateKey(sbyte* sCluster, sbyte* sTag)
        {
            string key = (new string(sTag) + "." + new string(sCluster)).ToLower();

            return key;
        }

        /// <summary>
        /// A queue keeps only notifications for keys it has an input for. It enqueues before
        /// raising the input's event, so the data is already readable when listeners run, and it
        /// releases an unmatched notification at once.
        /// </summary>
        private unsafe void Enqueue(AlarmVarNotification notification)
        {
            string key = null;
            AlarmInputNotified input;

            key = GenerateKey(notification.Cluster, notification.Tag);

            if (m_clusterAndTagToInput.TryGetValue(key, out input))
            {

                m_queue.Enqueue(notification);
                input.Notify(notification);
            }
            else
            {
                NativeFunctions.ReleatelviBexNotification(NativeFunctions.GetAlarmsQueue(), notification);
            }
        }
    }
}
