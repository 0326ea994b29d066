/*
 * Evaluates multi-state digital alarms with inputs A, B and C, and arbitrates among alarms that
 * share a suppression group. A static dictionary maps each group id to a SortedSet of subscribed
 * evaluators, ordered by CompareTo, together with the group's active alarm. Subscribe adds the
 * evaluator to its group, and Unsubscribe removes it, dropping empty groups and then the
 * dictionary itself. An input change, or a priority change through ChangePriority, re-evaluates
 * the whole group in threshold order through EvaluateGroup. IsTransitionOn and IsTransitionOff use
 * the Resend table and acknowledge state to decide whether a new state counts as a transition.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using Torleren.Platform.Collections.Pools;

using Torleren.PelnoVik.Export.Services;

using Torleren.PelnoVik.Platform;
using Torleren.PelnoVik.CC;

using Torleren.PelnoVik.Dsclient;
using Torleren.PelnoVik.Alarm.Client;
using Torleren.PelnoVik.Alarm.Client.Contract;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class MultiStateDigitalEvaluator : BatelviBexEvaluator, IComparable<MultiStateDigitalEvaluator>
	{
	    /// <summary>
	    /// Holds the members of one suppression group, sorted by CompareTo, and the member
	    /// currently recorded as active, which RemoveFromGrp clears when that member leaves.
	    /// </summary>
	    private class SuppressionGroup
	    {
	        public ISet<MultiStateDigitalEvaluator> AlarmsInGroup;
	        public MultiStateDigitalEvaluator ActiveAlarm;
	    }
        /// <summary>
        /// Shared by all instances; AddToGrp creates it lazily and it is set back to null when its
        /// last group is removed, so readers must check for null.
        /// </summary>
        private static IDictionary<UInt16, SuppressionGroup> m_groups;
        private static Int16 LOWEST_PRIORITY = 255;

		/// <summary>Statistics handle <i>for the digital specific functions of a digital alarm</i></summary>
		short m_hStatArgDig = -1;

		#region Digital Variables
        /// <summary>Digital alarm input variable state A</summary>
        private IAlarmInput m_VarA = null;
        /// <summary>Digital alarm input variable state B</summary>
        private IAlarmInput m_VarB = null;
        /// <summary>Digital alarm input variable state C</summary>
        private IAlarmInput m_VarC = null;
		#endregion

        ///<summary>Event a variable has been changed.<BR>
        ///     Evaluates the suppression group this alarm belongs to.</summary>
        public override void Evaluate()
		{
			SuppressionGroup group = null;

			Stats.StatBegin(m_hStatArgDig);

            group = null;
            // A change on any one alarm re-evaluates every member of its group, not just this
            // alarm.
            if (Subscribed && m_groups != null && m_groups.TryGetValue(GetSuppressionGroup(), out group))
            {
                EvaluateGroup(group, 0);
            }
			Stats.StatEnd(m_hStatArgDig);
		}

		public override void Subscribe(uint pollTime, double dDeadband)
		{
			int nSubscriptionCount = 0;
			// Repeated calls while subscribed neither re-add the evaluator to its group nor attach
			// the handlers again.
			if (false == Subscribed)
			{
				base.Subscribe(pollTime, dDeadband);

                AddToGrp(this);
				if (m_VarA != null)
				{
					m_VarA.Subscribe((int)pollTime, dDeadband);
					m_VarA.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
					nSubscriptionCount += m_VarA.GetSubscriptionCount();
				}
				if (m_VarB != null)
				{
					m_VarB.Subscribe((int)pollTime, dDeadband);
					m_VarB.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
					nSubscriptionCount += m_VarB.GetSubscriptionCount();
				}
				if (m_VarC != null)
				{
					m_VarC.Subscribe((int)pollTime, dDeadband);
					m_VarC.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
					nSubscriptionCount += m_VarC.GetSubscriptionCount();
				}
				// The counts of all three inputs are summed, so two inputs each subscribed once
				// also trigger the initial evaluation delay.
				if (nSubscriptionCount > 1)
				{
					InitialEvaluationDelay = GetInitialEvaluationDelay();
				}
			}
		}

		public override void Unsubscribe()
		{
			if (Subscribed)
			{
                if (m_VarA != null)
				{
					m_VarA.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
					m_VarA.Unsubscribe();
				}
				if (m_VarB != null)
				{
					m_VarB.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
					m_VarB.Unsubscribe();
				}
				if (m_VarC != null)
				{
					m_VarC.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
					m_VarC.Unsubscribe();
                }
                
                // Removal must use the same group and threshold the evaluator was added with,
                // because the sorted set locates members through CompareTo.
                RemoveFromGrp(this);
                base.Unsubscribe();
            }
        }

        /// <summary>Subscribe Transfers the internal IAlarmInputs to new memory addresses</summary>
        /// <param name="pNewAlarmRDB">Address to transfer IAlarmInputs to</param>
        public override unsafe void SwapRDB(AlarmDatabase* pNewAlarmRDB)
		{
			// Each non-null input is moved to its field in the new database block through
			// SubscribeTransfer.
			ARGDIGRDB *pDB = (ARGDIGRDB*)pNewAlarmRDB;
            if (m_VarA != null)
            {
                m_VarA.SubscribeTransfer(&pDB->VarA);
            }
			if (m_VarB != null)
			{
				m_VarB.SubscribeTransfer(&pDB->VarB);
			}
			if (m_VarC != null)
			{
				m_VarC.SubscribeTransfer(&pDB->VarC);
			}
		}

		/// <summary>
		/// Moves an alarm to a new threshold. The evaluator is removed before Threshold is written
		/// and re-added afterwards, because the SortedSet orders members by threshold and could not
		/// find it under the changed key.
		/// </summary>
		public static unsafe void ChangePriority(ARGDIGRUNTIME* pArgDigAlmRT, Int16 Priority)
		{
			MultiStateDigitalEvaluator evaluator = null;
			SuppressionGroup group = null;

			evaluator = FindEvaluator(pArgDigAlmRT);

			if (evaluator != null)
			{
				ARGDIGRDB* db = pArgDigAlmRT->RDB;

				//Change priority
				RemoveFromGrp(evaluator);
				db->ArgDigDB.Threshold = Priority;
				AddToGrp(evaluator);

				// Make sure we forget about this transition, so it needs to be re-evaluated
				pArgDigAlmRT->EvaluateOnce = 1;
				pArgDigAlmRT->LastValueChange++;
				// Find suppression group this alarm now belongs to, re-evaluate it to check for another active alarm
				group = null;
				// m_groups cannot be null here, since AddToGrp has just created the entry.
				if(m_groups.TryGetValue(evaluator.GetSuppressionGroup(), out group))
				{
					EvaluateGroup(group, 0);
				}
			}
		}

        /// <summary>
        /// Orders by group, then threshold, then runtime address, so two evaluators compare equal
        /// only when they share a runtime. E.g. group 2 sorts before group 3, and within one group
        /// threshold 5 against 10 gives -5; null sorts first.
        /// </summary>
        public virtual unsafe int CompareTo(MultiStateDigitalEvaluator other)
        {
            int result;
            if (other == null)
            {
                result = 1;
            }
            else
            {
                UInt16 myGroup = GetSuppressionGroup();
                UInt16 otherGroup = other.GetSuppressionGroup();
                Int16 level;
                Int16 otherLevel;
                if (myGroup == otherGroup)
                {
                    level = GetSuppressionLevel();
                    otherLevel = other.GetSuppressionLevel();
                    if (level == otherLevel)
                    {
                        result = ((ulong)m_pAlarmRT).CompareTo((ulong)other.m_pAlarmRT);
                    }
                    else
                    {
                        result = level - otherLevel;
                    }
                }
                else
                {
                    result = myGroup - otherGroup;
                }
            }
            return result;
        }

        /// <summary>Get the suppression group associated with this evaluator</summary>
        /// <returns>The assigned suppression group id - 0 being 'none'</returns>
        protected unsafe UInt16 GetSuppressionGroup()
        {
            ushort sGroup;

            ARGDIGRDB *pArgDigAlmRDB = ((ARGDIGRUNTIME*)m_pAlarmRT)->RDB;
            sGroup = pArgDigAlmRDB->ArgDigDB.Group;

            return sGroup;
        }

        /// <summary>Get the suppression level associated with this evaluator</summary>
        /// <returns>The configured priority threshold</returns>
        protected unsafe Int16 GetSuppressionLevel()
        {
            Int16 sThreshold;

            ARGDIGRDB *pArgDigAlmRDB = ((ARGDIGRUNTIME*)m_pAlarmRT)->RDB;
            sThreshold = pArgDigAlmRDB->ArgDigDB.Threshold;

            return sThreshold;
        }

        /// <summary>
        /// Creates the dictionary and the group's sorted set on first use; adding an evaluator that
        /// is already present leaves the set unchanged.
        /// </summary>
        private static void AddToGrp(MultiStateDigitalEvaluator evaluator)
        {
            SuppressionGroup group = null;
            if (m_groups == null)
            {
                m_groups = new Dictionary<UInt16, SuppressionGroup>();
            }
            // The id is used as the dictionary key as it is, including 0.
            UInt16 suppressionGroup = evaluator.GetSuppressionGroup();
            group = null;
            if (false == m_groups.TryGetValue(suppressionGroup, out group))
            {
                group = new SuppressionGroup();
                group.ActiveAlarm = null;
                group.AlarmsInGroup = new SortedSet<MultiStateDigitalEvaluator>();
                m_groups.Add(suppressionGroup, group);
            }
            group.AlarmsInGroup.Add(evaluator);
        }
        /// <summary>
        /// An empty group's set is disposed if it is disposable and the group is dropped from the
        /// dictionary; an empty dictionary is dropped too, so the next AddToGrp starts fresh.
        /// </summary>
        private static void RemoveFromGrp(MultiStateDigitalEvaluator evaluator)
        {
            SuppressionGroup group = null;
            UInt16 suppressionGroup = evaluator.GetSuppressionGroup();
            group = null;
            if (m_groups != null && m_groups.TryGetValue(suppressionGroup, out group))
            {
                group.AlarmsInGroup.Remove(evaluator);
                if (group.ActiveAlarm == evaluator)
                {
                    group.ActiveAlarm = null;
                }
                if (group.AlarmsInGroup.Count == 0)
                {
                    if (group.AlarmsInGroup is IDisposable)
                    {
                        (group.AlarmsInGroup as IDisposable).Dispose();
                    }
                    group.AlarmsInGroup = null;
                    m_groups.Remove(suppressionGroup);
                }
            }
            if (m_groups != null && m_groups.Count == 0)
            {
                if (m_groups is IDisposable)
                {
                    (m_groups as IDisposable).Dispose();
                }
                m_groups = null;
            }
        }
        /// <summary>
        /// Evaluates members in ascending threshold order and skips those below fromLevel; with
        /// fromLevel 0, only members with a negative threshold are skipped.
        /// </summary>
        private static void EvaluateGroup(SuppressionGroup group, Int16 fromLevel)
        {
            IEnumerator<MultiStateDigitalEvaluator> it = null;
            MultiStateDigitalEvaluator evaluator = null;
            ISet<MultiStateDigitalEvaluator> copy = null;
            it = null;
            evaluator = null;

            //Make a copy of the collection, because the evaulation of this 'group' can cause a change
            //which also enumerates this same group
            copy = new SortedSet<MultiStateDigitalEvaluator>(group.AlarmsInGroup);

            it = copy.GetEnumerator();
            try
            {
                while (it.MoveNext())
                {
                    evaluator = it.Current;
                    if (evaluator.GetSuppressionLevel() >= fromLevel)
                    {
                        evaluator.Evaluate(group);
                    }
                }
            }
            finally
            {
                if (it != null)
                {
                    it.Dispose();
                }
            }
        }

        /// <summary>
        /// Decides whether moving to state raises a transition. In priority mode only an
        /// unacknowledged alarm is tested; otherwise it is tested unless Resend is set for the
        /// current state and either UnackInternal is 0 or the new state has the same bit index.
        /// Example: Threshold 3 with cut-off 2 sets bSuppressed to 1 and returns false, while
        /// cut-off 5 returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool IsTransitionOn(Int16 state, Int16 cutOffPriority, /*out*/ byte* bSuppressed)
        {
			ARGDIGRDB *pArgDigAlmRDB;
            ARGDIGRUNTIME *pArgDigAlmRT = (ARGDIGRUNTIME*)m_pAlarmRT;
			
            pArgDigAlmRDB = pArgDigAlmRT->RDB;
			byte bTestUnacknowledged = 0;

			if(0 != m_pAlarmRT->ByPriority)
			{
				/* Test if not acknowledged */
				if(0 == (pArgDigAlmRT->State & (int)INT.ACKED))
				{
					bTestUnacknowledged = 1;
				}
			}
			else
			{
				bTestUnacknowledged = 1;
				if (0 != ( pArgDigAlmRDB->Resend[pArgDigAlmRT->State & (int)INT.BIT_MASK ]))
				{
					/* resend configured: unconditional, or only when processing unacknowledged alarms and the state has changed */
					if(0 == pArgDigAlmRDB->UnackInternal || (pArgDigAlmRT->State & (int)INT.BIT_MASK) == (state & (int)INT.BIT_MASK))
					{
						bTestUnacknowledged = 0;
					}
				}
			}

			/* need to calculate here, since we use this to compare in group suppression */
			bool transition = false;
			// A transition needs Resend set for the new state, plus either the unacknowledged test
			// or the UPDATE bit.
			if((0 != pArgDigAlmRDB->Resend[state & (int)INT.BIT_MASK]) && ((0 != bTestUnacknowledged) || (0 != (pArgDigAlmRT->State & (int)INT.UPDATE))))
			{
				transition = true;
			}

			*bSuppressed = ((transition && (pArgDigAlmRDB->ArgDigDB.Threshold > cutOffPriority))? (byte)1:(byte)0);
			return ((transition && (pArgDigAlmRDB->ArgDigDB.Threshold <= cutOffPriority))? true : false);
        }

        /// <summary>
        /// True when the new state has no Resend entry and either UPDATE is set or the current
        /// state is enabled. Enabled means acknowledged in priority mode, and otherwise means
        /// Resend is set for the current state.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool IsTransitionOff(Int16 state)
        {
            byte nEnabledState;
            ARGDIGRUNTIME *pArgDigAlmRT = (ARGDIGRUNTIME*)m_pAlarmRT;
			
			ARGDIGRDB *pArgDigAlmRDB = pArgDigAlmRT->RDB;
            nEnabledState = 0;

			if(0 != m_pAlarmRT->ByPriority)
			{
				/* Test if acknowledged */
				if (((int)INT.ACKED) == ((pArgDigAlmRT->State) & ((int)INT.ACKED)))
				{
					nEnabledState = 1;
				}
			}
			else
			{
				nEnabledState = pArgDigAlmRDB->Resend[pArgDigAlmRT->State & ((int)INT.BIT_MASK)];
			}
			return (((0 == (pArgDigAlmRDB->Resend[state & (int)INT.BIT_MASK])) && ((0 != nEnabledState) || ((int)INT.UPDATE == (pArgDigAlmRT->State & (int)INT.UPDATE))))? true : false);
        }

		void AlarmInputChangedHandler(IAlarmInput var)	//called when any var is changed
		{
			// All three inputs share this handler, so a change on any one of them takes the same
			// evaluation path.
			OnAlarmInputChanged();
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
		{
			if (bDisposing)
			{
				try
				{
					m_hStatArgDig = -1;
				}
				finally
				{
					// Call Dispose on your base class.
					base.Dispose(true);
				}
			}
			else
				base.Dispose(false);
		}
	}
}
