using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using JaldeMex.Alarm.Client.Connection.Manager;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;

namespace JaldeMex.Alarm.Client.Adaptor
{
    public class HandleManager<HandleType, ValueType>
    {
        private Dictionary<HandleType, ValueType> m_dictionary;
        private HandleType m_lastHandle;
        
        public HandleManager()
        {
            m_dictionary = new Dictionary<HandleType, ValueType>();
        }

        /// <summary>
        /// Returns a handle to be used when accessing the value in future method calls.
        /// </summary>
        public HandleType Add(ValueType value)
        {
            HandleType handle = FindNextHandle();

            // A handle of -1 means no slot was free; nothing is stored and the caller receives -1.
            // The casts through object assume HandleType is short.
            if(( short ) ( object ) handle != -1)
            {
                m_dictionary[handle] = value;
            }

            return handle;
        }

        /// <summary>
        /// Returns the value if the handle exists, otherwise the default value of ValueType 
        /// </summary>
        public ValueType Find(HandleType handle)
        {
            ValueType value;

            m_dictionary.TryGetValue(handle, out value);
            
            return value;
        }

        /// <summary>
        /// If found, removes the value from the dictionary and returns it.
        /// </summary>
        public ValueType Remove(HandleType handle)
        {
            ValueType value;
            
            if (m_dictionary.TryGetValue(handle, out value))
            {
                m_dictionary.Remove(handle);
            }
        
            return value;
        }

        /// <summary>
        /// Finds the next available handle, -1 if all handles are full.
        /// </summary>
        /// <returns>
        /// A new handle, 
        /// -1 if there are no more handles left
        /// </returns>
        private HandleType FindNextHandle()
        {
            // The search starts one past the last handle given out and wraps at 32768, so handles
            // stay in 0..32767. With m_lastHandle at 32767, the sum 32768 is an int and 32768 %
            // 32768 gives 0. Because m_lastHandle starts at default(short), the first handle
            // issued is 1.
            short h = 0;
            short result = -1;

            h = (short)(((short) (object) m_lastHandle + 1) % 32768);
            // Go through each handle until we find a free one (starting from the last 'Added' one + 1)
            while (h != (short)(object) m_lastHandle)
            {
                if (!m_dictionary.ContainsKey((HandleType) (object) h))
                {
                    result = h;
                    // Remembering the issued handle spreads reuse around the range, so a handle
                    // that was just closed is not handed out again at once.
                    m_lastHandle = (HandleType)(object) h;
                    break;
                }

                h++;
                h = (short)(h % 32768);
            }

            return (HandleType) (object) result;
        }

        /// <summary>
        /// Returns a snapshot copy of the keys, so callers can iterate it while handles are added
        /// or removed without disturbing the enumeration.
        /// </summary>
        public ReadOnlyCollection<HandleType> Handles
        {
            get
            {
                List<HandleType> hList = null;

                hList = new List<HandleType>();
                hList.AddRange(m_dictionary.Keys);
                ReadOnlyCollection<HandleType> result = new ReadOnlyCollection<HandleType>(hList);

                return result;
            }
        }
    }

    public class EventQueueManager
    {
        public IAlarmModel Model { get; set; }

        private HandleManager<short, IEventQueue> m_handleManager;
        private IUserConnectionSession m_userSession;

        /// <summary>
        /// Setting the session also pushes it to every open queue, so queues opened under an
        /// earlier session follow the new one.
        /// </summary>
        public IUserConnectionSession UserSession
        {
            get
            {
                return m_userSession;
            }
            set
            {
                m_userSession = value;

                foreach ( short h in m_handleManager.Handles )
                {
                    IEventQueue queue = m_handleManager.Find( h );

                    if ( queue != null )
                    {
                        queue.Session = m_userSession;
                    }
                }
            }
        }

        public EventQueueManager()
        {
            m_handleManager = new HandleManager<short, IEventQueue>();
        }

        /// <summary>
        /// Creates a new EventQueue object and returns HQUE.
        /// </summary>
        /// <param name="type"> Type of filter </param>
        /// <param name="rowFilter"> Conditions specified for the filter criterion </param>
        /// <param name="fields"> Fields specified for the filter criterion </param>
        public short Open(
            FilterType type,
            string rowFilter,
            string fields,
            string orderByKeys,
            string clusters
            )
        {
            IEventQueue queue = null;
            short hQue = -1;
            ITask requestTask = null;

            // The filter is always created as a real-time filter, whatever value is passed in
            // type.
            IAlarmFilter filter = Model.CreateFilter(FilterType.RealtimeFilter, rowFilter, fields, orderByKeys, clusters);
            if (filter != null)
            {
                queue = Model.CreateEventQueue(filter, UserSession);

                if (queue != null)
                {
                    hQue = m_handleManager.Add(queue);

                    // When no handle is free, the new queue is released at once so it is not left
                    // open without a handle; the caller still receives -1.
                    if (hQue == -1)
                    {
                        requestTask = queue.Release();
                        if (requestTask != null)
                        {
                            // Release returns a task that must be enqueued for the cleanup to run;
                            // a null task means there is nothing to do.
                            requestTask.Enqueue();
                        }
                    }
                }
            }

            return hQue;
        }

        public void Close(short hQue)
        {
            ITask task;
            IEventQueue queue = null;

            task = null;
            //Get the Queue

            queue = m_handleManager.Remove(hQue );

            if (queue != null)
            {
                //Clean up the Queue object
                task = queue.Release();
                if (task != null)
                {
                    task.Enqueue();
                }
            }
        }

        /// <summary>
        /// Returns null when the handle is unknown or the queue has no row to read.
        /// </summary>
        public AlarmData Read( short hQue )
        {
            IAlarmRow row;
            IEventQueue queue;
            AlarmData data = null;
            queue = null;
            row = null;
            data = null;

            //Get the Queue pointer from the handle and check that it is valid
            queue = m_handleManager.Find( hQue );

            if (queue != null)
            {
                row = queue.Read();
                if (row != null)
                {
                    data = AlarmData.GetAlarmDataFromRow(row);
                }
            }

            return data;
        }
    }
}
