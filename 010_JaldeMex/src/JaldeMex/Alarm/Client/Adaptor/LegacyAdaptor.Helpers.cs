//---------------------------------------------------------------------------
// This file is the adaptor between the legacy and the new alarm client.
//---------------------------------------------------------------------------
using System;
using System.Collections;
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System.Text;
using System.Diagnostics;
using System.Linq;
using JaldeMex.Alarm.Client.Connection.Manager;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// This class adapts the legacy Alarm and Summary Control to the new Alarm model
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        public static string GuestUser = "GUEST";

        private static String LoggingCategory = "LegacyAdaptor";

        #region [Singleton Implementation]

        private static LegacyAdaptor m_instance = null;

        #endregion

        private static int m_countIDLast = -1;

        #region [Private Function]

        private void HandleUserServerLocaleChangedEvent(ServerLocaleChangedEventArgs args)
        {
            // Events that arrive after ReleaseTask has cleared m_isValid are ignored.
            if (m_isValid == false)
                return;

            IUserConnectionSession userSession = args.Sender as IUserConnectionSession;
            if (null != userSession)
            {
                // The enumerator is disposed in finally so that the break below does not leave it
                // open.
                IEnumerator<short> handles = m_alarmViews.Handles.GetEnumerator();

                try
                {
                    while (handles.MoveNext())
                    {
                        short hCode = handles.Current;
                        IAlarmView alarmView = m_alarmViews.Find(hCode);
                        if (null != alarmView)
                        {
                            if (AlarmViewType.Display == alarmView.ViewType)
                            {
                                if (alarmView.Session == userSession)
                                {
                                    if (null != (DisplaySessionServerLocaleChanged))
                                    {
                                        DisplaySessionServerLocaleChanged(args);
                                    }

                                    // Only the first display view bound to this session raises the
                                    // event, so it fires at most once per locale change.
                                    break;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    handles.Dispose();
                }
            }
        }
        private bool[] GetDefaultUserAreaArray()
        {
            bool[] userAreaArray = null;

            if (m_AlarmClientGetDefaultUserArea != null)
            {
                userAreaArray = m_AlarmClientGetDefaultUserArea();
            }

            return userAreaArray;
        }

        /// <summary>
        /// builds a filter string to only show events for areas the user
        /// is currently signed on to.
        /// </summary>
        /// <returns>filter string to filter on area variable</returns>
        private string GetDefaultUserAreaFilterString()
        {
            return TranslateArrayToFilterString(GetDefaultUserAreaArray(), "AREA");
        }

        /// <summary>
        /// This function takes a boolean array and translates it in to a filter string by checking
        /// each element in the array and building ranges.
        /// All false elements in the array are not included as part of the string.
        /// </summary>
        /// <param name="boolArray">boolean array to be parsed in to a filter string</param>
        /// <param name="fieldName">name of the field variable for which to filter</param>
        /// <returns>
        /// A filter string on the fieldName passed in for use with the legacy alarm filter parser
        /// If no value in the bool array is true this function will return an empty string
        /// </returns>
        private string TranslateArrayToFilterString(bool[] boolArray, string fieldName)
        {
            StringBuilder sb = null;
            sb = new StringBuilder();

            if (boolArray != null)
            {
                int rangeStart = 0;
                int rangeEnd = -1;


                for (int i = 0; i < boolArray.Length; ++i)
                {
                    if (boolArray[i])
                    {
                        // A new range starts only when no range is open (rangeEnd < rangeStart).
                        // Otherwise the current run is extended. For example, [F,T,T,F,T] gives
                        // "AREA>=1 AND AREA<=2 OR AREA>=4 AND AREA<=4".
                        rangeStart = (rangeEnd < rangeStart) ? i : rangeStart;
                        rangeEnd = i;
                    }
                    else if (rangeStart <= rangeEnd)
                    {
                        AddRangeToFilterString(sb, rangeStart, rangeEnd, fieldName);
                        // Setting rangeEnd to -1 closes the range so that the next true element
                        // opens a new one.
                        rangeEnd = -1;
                    }
                }

                // write the last segment if there is one
                if (rangeStart <= rangeEnd)
                {
                    AddRangeToFilterString(sb, rangeStart, rangeEnd, fieldName);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Helper function to add a range to a filter string to be used either across
        /// or with other ranges
        /// </summary>
        /// <param name="sb">string builder to add the variable range to</param>
        /// <param name="start">start value of the range</param>
        /// <param name="end">end value of the range</param>
        /// <param name="fieldName">name of the filter variable</param>
        private static void AddRangeToFilterString(System.Text.StringBuilder sb, int start, int end, string fieldName)
        {
            if (sb != null && end >= start)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" OR ");
                }

                // The outer test already guarantees end >= start, so single values are also
                // written as a range.
                if (end >= start)
                {
                    sb.AppendFormat("{0}>={1} AND {0}<={2}", fieldName, start, end);
                }
                else
                {
                    sb.AppendFormat("{0}={1}", fieldName, start);
                }
            }
        }

        /// <summary>
        /// Check the validity of the AlarmCount handle
        /// </summary>
        /// <param name="legacyAdaptor">LegacyAdaptor instance</param>
        /// <param name="prospectiveHandle">handle to verify as unique</param>
        /// <returns>true if the handle is unique and false if the handle is already in use</returns>
        private static bool IsAvailableAlarmCountHandle(LegacyAdaptor legacyAdaptor, int prospectiveHandle)
        {
            // A handle is available only if no count session is registered under it.
            return !(legacyAdaptor.m_countSessionsByID.ContainsKey(prospectiveHandle));
        }

        /// <summary>
        /// Issues the next free AlarmCount ID
        /// </summary>
        /// <returns>an ID no count session holds, or -1 if every ID is in use</returns>
        private int AlarmCountNextID()
        {
            // IDs follow the last one issued and wrap from Int16.MaxValue back to 0, because the
            // runtime keeps a count ID in a short. An ID still held by a count session is skipped;
            // after one full round without a free ID, -1 is returned.
            for (int tried = 0; tried <= Int16.MaxValue; ++tried)
            {
                m_countIDLast = (m_countIDLast >= Int16.MaxValue) ? 0 : m_countIDLast + 1;
                if (IsAvailableAlarmCountHandle(this, m_countIDLast))
                {
                    return m_countIDLast;
                }
            }

            return -1;
        }

        /// <summary>
        /// This function will create a filter based on the input paramters
        /// it is here because it removes dependencies on the High level
        /// interface of the alarm model from the C code that calls.
        /// </summary>
        /// <param name="filterType">type of filter</param>
        /// <param name="filterString">selection filter string</param>
        /// <param name="fields">fields to be returned in the result set</param>
        /// <param name="orderKeys">keys by which the results are sorted</param>
        /// <param name="clusterNames">clusters from to return the results</param>
        /// <param name="bUseDefaultParser">true to parse the filter string with the default parser</param>
        /// <returns>the created filter, or null if the filter string could not be parsed</returns>
        private IAlarmFilter AlarmCreateFilter(FilterType filterType,
            string filterString,
            string fields,
            string orderKeys,
            string clusterNames,
            bool bUseDefaultParser)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingLevel.Info, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::AlarmCreateFilter"), FormatHelper.Create(" filterType={0} filterString={1} fields={2} orderKeys={3} clusterNames={4} bUseDefaultParser={5}", filterType, filterString != null ? filterString : "<nullptr>", fields != null ? fields : "<nullptr>", orderKeys != null ? orderKeys : "<nullptr>", clusterNames != null ? clusterNames : "<nullptr>", bUseDefaultParser));
            
            // make sure we have a valid filter type
            if (FilterType.InvalidFilterCode == filterType)
                filterType = FilterType.Current; 
            
            IAlarmFilter alarmFilter = null;
            AlarmError parseFilterStatus = AlarmError.NoError;
            String convertedFilterString = null;
            
            // The default parser needs no translation dictionary. The custom parser is created
            // lazily, only once that dictionary exists. Until then, null is passed to
            // ParseRowFilters.
            if ( true == bUseDefaultParser)
            {
                parseFilterStatus = AlarmFilter.ParseRowFilters(filterString, out convertedFilterString);
            }
            else
            {
                // ensure we have a parser
                if ((null == m_filterParser) && (null != AlarmModel.Instance.TranslationDictionary))
                {
                    m_filterParser = new AlarmClientFilterParser(AlarmModel.Instance.TranslationDictionary, null);
                }
                parseFilterStatus = AlarmFilter.ParseRowFilters(filterString, out convertedFilterString, m_filterParser);
            }
            
            // On a parse error, null is returned and no filter is created in the model.
            if (AlarmError.NoError == parseFilterStatus)
            {
                alarmFilter = m_alarmModel.CreateFilter(filterType,convertedFilterString, fields, orderKeys, clusterNames);
            }

            return alarmFilter;
        }

        private IAlarmFilter AlarmCreateCountFilter(FilterType filterType,
            string filterString)
        {
            IAlarmFilter alarmFilter = AlarmCreateFilter(filterType,
                filterString,
                String.Join(",", AlarmFilterConstants.PrimaryKeysByType[filterType]),
                null,
                null,
                true);

            return alarmFilter;
        }

        /// <summary>
        /// Finds the count already made for a count request
        /// </summary>
        /// <param name="filterString">selection filter string of the request</param>
        /// <param name="filterType">type of filter</param>
        /// <param name="countType">type of the count</param>
        /// <param name="request">receives the alias of the request</param>
        /// <param name="identity">receives the identity of the count, when it is looked up by identity</param>
        /// <param name="filter">receives the count filter made to find the identity, or null</param>
        /// <returns>the count, or null if none serves the request yet</returns>
        private LegacyAdaptorAlarmCount GetAlarmCount(string filterString, FilterType filterType, AlarmCountType countType, ref string request, ref string identity, out IAlarmFilter filter)
        {
            LegacyAdaptorAlarmCount alarmCount = null;

            filter = null;

            // The alias names the request as the caller wrote it, so a repeated request finds its
            // count without a filter being made.
            request = BuildAlarmCountAlias(filterString, filterType, countType);
            alarmCount = m_alarmCountManager.LocateByAlias(request);

            if (null == alarmCount)
            {
                // The identity names the count by its parsed filter, so requests written
                // differently for the same alarms share one count; the alias is then added for
                // the next time. Text the default parser rejects gives no filter and keeps the
                // alias as identity, and the caller builds the filter itself.
                filter = AlarmCreateCountFilter(filterType, filterString);
                identity = (null != filter) ? BuildAlarmCountAlias(filter.RowFiltersAsString, filter.Type, countType) : request;
                alarmCount = m_alarmCountManager.LocateByIdentity(identity);
                if (null != alarmCount)
                {
                    m_alarmCountManager.AddAlias(request, alarmCount);
                }
            }

            return alarmCount;
        }

        private bool TryGetByID( int nCountID, ref LegacyAdaptorAlarmCount alarmCount )
        {
            if( null != m_countSessionsByID )
            {
                // TryGetValue leaves alarmCount at its default when the ID is absent.
                return m_countSessionsByID.TryGetValue(nCountID, out alarmCount);
            }

            return false;
        }

        private void AlarmCountFlush()
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingLevel.Info, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::AlarmCountFlush"));

            if (null != m_countSessionsByID)
            {
                // The values are copied first because discarding an alarm count may remove it from
                // m_countSessionsByID, which cannot change while it is being enumerated.
                List<LegacyAdaptorAlarmCount> alarmCounts = new List<LegacyAdaptorAlarmCount>();

                foreach( LegacyAdaptorAlarmCount alarmCount in m_countSessionsByID.Values )
                {
                    alarmCounts.Add( alarmCount );
                }

                foreach( LegacyAdaptorAlarmCount alarmCount in alarmCounts )
                {
                    // Each count is unblocked before it is discarded.
                    AlarmCountUnblock( alarmCount );
                    AlarmCountDiscard( alarmCount );
                }
            }
        }

        /// <summary>
        /// Rounds a time up to the next period boundary aligned to the synchronised time.
        /// </summary>
        /// <param name="time">time to round</param>
        /// <param name="period">length of a period</param>
        /// <param name="syncedTime">time to which the period boundaries are aligned</param>
        /// <returns>the rounded time</returns>
        private long GetTimeRoundedUp(long time, long period, long syncedTime)
        {
            long roundedTime;

            if (syncedTime <= time)
            {
                // Integer division truncates toward the aligned boundary at or below time, and the
                // check below moves it up only when time falls between boundaries. With syncedTime
                // 100, period 60 and time 250, this gives 220 and then 280; time 220 stays 220.
                roundedTime = syncedTime + ((time - syncedTime) / period) * period;
                if (roundedTime < time)
                {
                    roundedTime += period;
                }
            }
            else
            {
                // When time is before syncedTime, the division truncates toward syncedTime, so
                // this lands on the boundary at or above time. With syncedTime 100, period 60 and
                // time 10, it gives 40. A zero period throws DivideByZeroException in either
                // branch.
                roundedTime = syncedTime - ((syncedTime - time) / period) * period;
            }

            return roundedTime;

        }

        /// <summary>
        /// Builds one sample from the alarms of the view that fall within a period
        /// and adds it to the sample list.
        /// </summary>
        /// <param name="alarmView">view holding the alarms</param>
        /// <param name="pos">position of the first alarm of the period</param>
        /// <param name="size">size of the view</param>
        /// <param name="roundedTime">end time of the period</param>
        /// <param name="samples">list the sample is added to</param>
        /// <param name="outPos">position of the next alarm after the period</param>
        /// <returns>0</returns>
        private short CalculateSampleForPeriod( IAlarmView alarmView, Int32 pos, Int32 size, Int64 roundedTime, List<AlarmSample> samples, ref Int32 outPos )
        {
            IAlarmRow          alarm = null;
            AlarmSample        sample = null;
            Int32              alarmCount = 0;
            AlarmValue         value = null;
            Int64              alarmTime = 0;
            Int64              lastAlarmTime = 0;
            Int64              totalTime = 0;
            IAlarmRow          prevAlarm = null;


            // The view is walked from pos down towards index 0, and the walk stops at the first
            // alarm whose record time is later than roundedTime. The alarm at pos is always
            // counted, even if it is itself later than roundedTime.
            alarm = alarmView[pos];
            lastAlarmTime = alarm.RecordTime.ToFileTimeUtc();
            totalTime = 0;
            alarmCount = 1;
            pos--;

            while ( pos >= 0 )
            {
                prevAlarm = alarmView[pos];
                alarmTime = prevAlarm.RecordTime.ToFileTimeUtc();

                if ( alarmTime > roundedTime )
                    break;

                // This adds each alarm's offset from the first alarm, so the sample time below is
                // the mean record time. For alarms at 10, 16 and 22, the offsets 6 and 12 total
                // 18, and 10 + 18/3 gives 16.
                totalTime += ( alarmTime - lastAlarmTime );
                ++alarmCount;
                pos--;
            }

            // The loop leaves pos one below the last alarm it accepted, so this steps back onto
            // that alarm. Its state and comment then represent the whole period.
            pos++;

            alarm = alarmView[pos];
            sample = new AlarmSample();
            sample.Time = lastAlarmTime + totalTime / alarmCount;
            value = new AlarmValue( alarm.StateNumeric );
            value.Good = true;
            if( alarmCount > 1 )
            {
                value.Multiple = true;
            }
            sample.Value = value;
            if( !String.IsNullOrEmpty( alarm.AlarmComment ) )
            {
                sample.Comment = alarm.AlarmComment;
            }
            // outPos points at the first alarm not taken, and it becomes -1 once the view is
            // exhausted. The size parameter is never read here.
            --pos;
            outPos = pos;
            samples.Add( sample );
            return 0;
        }

        private Int64 ToFileTimeUtc( UInt32 time, UInt32 milli )
        {
           // Time is seconds plus milliseconds since the Unix epoch. ToFileTimeUtc converts it to
           // 100-nanosecond ticks since 1601, which is the unit RecordTime is compared in above.
           DateTime result = new DateTime( 1970, 1, 1, 0, 0, 0, 0 );
           result = result.AddSeconds( time );
           result = result.AddMilliseconds( milli );
           return result.ToFileTimeUtc();
        }
    
        private void SetDefaultServerProperty()
        {
            m_serverProperties = new Dictionary<ServerPropertyType, IServerProperty> ();
            m_serverProperties.Add (ServerPropertyType.Status, SyncStatusProperty.Default);
            m_serverProperties.Add (ServerPropertyType.Progress, SyncProgressProperty.Default);
        }

        private void CreateServerPropertyCallback(ITask completedTask)
        {
            IServerProperty serverProp = null;

            if (m_isValid == false)
                return;

            ITask<IServerProperty> taskWithResult = completedTask as ITask<IServerProperty>;
            if (null != taskWithResult)
            {
                serverProp = taskWithResult.Prop1;
                // Only property types seeded by SetDefaultServerProperty are replaced, so results
                // of unknown type are dropped.
                if ( null != serverProp && m_serverProperties.ContainsKey(serverProp.PropertyType) )
                {
                    m_serverProperties[serverProp.PropertyType] = serverProp;
                }
            }
        }

        private string GetShowAlarmCategoryFilterString()
        {
            // The result is cached, with null meaning "not yet built". An empty string is stored
            // when no category is shown, so the callback is not called again.
            if (m_showAlarmCategoryFilterString == null)
            {
                string showAlarmCategoryFilterStringTemp = TranslateArrayToFilterString(GetShowAlarmCategories(), "CATEGORY");

                if ( String.IsNullOrEmpty(showAlarmCategoryFilterStringTemp))
                {
                    m_showAlarmCategoryFilterString = String.Empty;
                }
                else
                {
                    m_showAlarmCategoryFilterString = showAlarmCategoryFilterStringTemp;
                }
            }

            return m_showAlarmCategoryFilterString;
        }

        private string GetShowSummaryCategoryFilterString()
        {
            // This follows the same caching rule as the alarm category filter.
            if (m_showSummaryCategoryFilterString == null)
            {
                string showSummaryCategoryFilterStringTemp = TranslateArrayToFilterString(GetShowSummaryCategories(), "CATEGORY");

                if (String.IsNullOrEmpty(showSummaryCategoryFilterStringTemp))
                {
                    m_showSummaryCategoryFilterString = String.Empty;
                }
                else
                {
                    m_showSummaryCategoryFilterString = showSummaryCategoryFilterStringTemp;
                }
            }

            return m_showSummaryCategoryFilterString;
        }

        private bool[] GetShowAlarmCategories()
        {
            bool[] showAlarmCategories = null;

            if (m_AlarmClientGetShowAlarmCategories != null)
            {
                showAlarmCategories = m_AlarmClientGetShowAlarmCategories();
            }

            return showAlarmCategories;
        }

        private bool[] GetShowSummaryCategories()
        {
            bool[] showSummaryCategories = null;

            if (m_AlarmClientGetShowSummaryCategories != null)
            {
                showSummaryCategories = m_AlarmClientGetShowSummaryCategories();
            }

            return showSummaryCategories;
        }

        #endregion

        #region [Helper Function Regions]

        /// <summary>
        /// Handler the release System Task.
        /// </summary>
        /// <param name="task"></param>
        private void ReleaseTask(Task task)
        {
            // m_isValid is cleared first so that the callbacks still in flight return early while
            // the sessions are being released.
            m_isValid = false;

            {
                IUserConnectionSessionProxy session = null;
                Dictionary<string, IUserConnectionSessionProxy>.ValueCollection.Enumerator valueEnum = m_userSessions.Values.GetEnumerator();

                while (valueEnum.MoveNext())
                {
                    session = valueEnum.Current;
                    {
                        // The handlers are unregistered before each session is released, so a
                        // released session cannot call back into this adaptor.
                        session.ConnectionStatusChanged.Unregister(new TaskCallbackMethod<ConnectionStatusChangedEventArgs>(OnConnectionStatusEvent));

                        ((IUserConnectionSession)session).ServerLocaleChanged.Unregister(new TaskCallbackMethod<ServerLocaleChangedEventArgs>(HandleUserServerLocaleChangedEvent));
                    }

                    {
                        session.Release().Execute();
                    }
                }

                m_userSessions.Clear();
            }
        }

        #endregion

        #region [Public Destructor]

        /// <summary>
        /// Releasable Pattern
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because Dispose(true) has already released the resources.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
