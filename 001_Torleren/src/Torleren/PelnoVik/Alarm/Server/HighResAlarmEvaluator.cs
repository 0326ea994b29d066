/*
 * Evaluates a single-input alarm whose transition time can be replaced by a high-resolution
 * timestamp read from a second input. Evaluate checks the alarm input and then does one of two
 * things: it applies the new state at once, or it calls RequestTimestamp. RequestTimestamp records
 * the pending state in the runtime's Hres record, marks it Active and subscribes the timer input.
 * A timer change queues ReceiveTimestamp, which decodes the timer value with CalculateTimestamp
 * and finishes through SetTimestamp. If no valid value arrives, the queued TimestampReadTimeout
 * finishes instead, using the time taken from the alarm input; while Hres.Active is set, Evaluate
 * ignores further changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Torleren.Platform.Tasks;
using Torleren.PelnoVik.Listen;
using Torleren.PelnoVik.Dsclient;
using Torleren.PelnoVik.Variable;
using Torleren.PelnoVik.Alarm.Client;

using Torleren.PelnoVik.Platform;
using Torleren.PelnoVik.Client;
using Torleren.PelnoVik.CC;
using Torleren.PelnoVik.Alarm.Client.Contract;
using Torleren.Platform.Collections.Pools;
using static Module1;

namespace Torleren.PelnoVik.Alarm.Server
{
	public partial class HighResAlarmEvaluator : BatelviBexEvaluator
	{
		/// <summary>Alarm Input variable</summary>
		private IAlarmInput m_Var = null;
		/// <summary>Timestamp input, currently assumed to be another variable</summary>
		private IAlarmInput m_Timer = null;

		/// <summary>Task that sets the timestamp when the timestamp input has not been read in time.</summary>
		ITask m_TimerReadTimeoutTask = null;
		/// <summary>Time in milliseconds to wait for the timestamp to be read before timing out and evaluating.</summary>
		int m_TimerReadTimeoutMs = 600;
		/// <summary>Number of milliseconds to delay evaluating the timestamp.</summary>
		int m_TimerEvaluationDelay = 0;

		///<summary>Event a variable has been changed.<BR>
		///Evaluate the variable</summary>
		public override unsafe void Evaluate()
		{
			ELEMENT* Var;

			// The runtime block is shared with the timestamp methods below; nothing is evaluated
			// without one or before the alarm is subscribed.
			HRESALMRUNTIME *rt = (HRESALMRUNTIME*)m_pAlarmRT;
			if (rt != null && Subscribed)
			{
				HresAlarmDatabase *db = rt->RDB;
				// Evaluation is skipped entirely while all TRANSTATE_OFF bits are set in the
				// runtime state.
				if ((rt->State & (short)ALMDTLFLAG.TRANSTATE_OFF) != (short)ALMDTLFLAG.TRANSTATE_OFF)
				{
					// A nonzero Hres.Active means a timestamp request is still open, and changes
					// arriving then are ignored until SetTimestamp clears it.
					if (0 == rt->Hres.Active)
					{
						Var = m_Var.GetElement();

						// Both READSUCCESS and WRITESUCCESS must be set; a value with only one of
						// them is not evaluated.
						if (Var != null && (Var->wFlags & (long)((long)ELEMFLAG.READSUCCESS | (long)ELEMFLAG.WRITESUCCESS)) == (long)((long)ELEMFLAG.READSUCCESS | (long)ELEMFLAG.WRITESUCCESS))
						{
							ulong lTime = Var->Time;
							int nTime = ConvertLongToInt((long)lTime);
							// The remainder modulo 10,000,000 divided by 10,000 always lands in 0
							// to 999; e.g. a Time of 12,345,678,901 gives 5,678,901 and then 567.
							uint sSec = (uint)(lTime % 10000000ul / 10000ul);
							short nInt = (short)Var->Value;

							// A nonzero value with Init set is applied immediately as ON, keeping
							// the current status bits, with no timestamp request.
							if (nInt != 0 && 0 != rt->Init)
							{
								nInt |= (short)(rt->State & (int)ALMINT.INT_STS_MASK);
								nInt |= (short)INT.ON;
								AlmRuntimeSetOnTime((ALMRUNTIME*)rt, (uint)nTime, sSec);
								SetAlarmState(nInt, (ulong)Var->wFlags);
							}
							else if (nInt != (rt->State & 0x3F) || 0 != (rt->State & (short)INT.UPDATE))
							{
								// Reached when the value differs from the low six bits of the
								// stored state, or when the UPDATE bit forces re-evaluation; hQue
								// stays -1 only on the immediate-off path at the end.
								short hQue;
								short/*bit values*/ sState;

								sState = (short)(rt->State & (int)ALMINT.INT_STS_MASK);
								hQue = -1;
								// Any STS_MASK bit in the new value requests a timestamp with
								// OS_STS and ON set; the queue is OOS_OFF if status bits were
								// already set, otherwise OOS_ON.
								if (0 != (nInt & (int)INT.STS_MASK))
								{
									if (0 != sState)
									{
										hQue = AlmQue(ALMQKEY.OOS_OFF);
									}
									else
									{
										hQue = AlmQue(ALMQKEY.OOS_ON);
									}
									RequestTimestamp(hQue, (short)(sState | (int)INT.OS_STS | (int)INT.ON), nTime, sSec, (short)ALMINT.NEW_NONE);
								}
								else if (0 != HresOffTime)
								{
									// With HresOffTime set, an alarm that is currently ON requests
									// a timestamp whose pending status keeps ON, marked as NEW_ON.
									if (0 != (rt->State & (short)INT.ON))
									{
										if (0 != sState)
											hQue = AlmQue(ALMQKEY.OOS_OFF);
										else
											hQue = AlmQue(ALMQKEY.NORMAL_ON);
										RequestTimestamp(hQue, (short)(sState | (int)INT.ON), nTime, sSec, (short)ALMINT.NEW_ON);
									}
									else
									{
										// Otherwise the queue is chosen in order: existing status
										// bits first, then OATS_STS (which is carried into the
										// pending status), then AlarmHoldAck, and finally the
										// normal off queue.
										short sFlags = 0;
										if (0 != sState)
										{
											hQue = AlmQue(ALMQKEY.OOS_OFF);
										}
										else if (0 != (rt->State & (short)INT.OATS_STS))
										{
											hQue = AlmQue(ALMQKEY.NORMAL_OFF);
											sFlags |= (short)INT.OATS_STS;
										}
										else if (0 != AlarmHoldAck)
										{
											hQue = AlmQue(ALMQKEY.NORMAL_ON);
										}
										else
										{
											hQue = AlmQue(ALMQKEY.NORMAL_OFF);
										}
										RequestTimestamp(hQue, (short)(sState | sFlags), nTime, sSec, (short)ALMINT.NEW_ON);
									}
								}
								else //don't care about offtime, just act as soon as new status
								{
									// Without HresOffTime, the off time comes straight from the
									// alarm input and the current ON bit is carried over into the
									// new state.
									AlmRuntimeSetOffTime((ALMRUNTIME*)rt, (uint)nTime, sSec);
									SetAlarmState((short)(nInt | (short)(rt->State & (short)INT.ON)), (ulong)Var->wFlags);
								}
							}
						}
					}
				}
			}
		}

		public override void Subscribe(uint pollTime, double dDeadband)
		{
			base.Subscribe(pollTime, dDeadband);
			// Only the alarm input is subscribed here; the timer input is subscribed on demand by
			// RequestTimestamp.
			if (m_Var != null)
			{
				m_Var.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
				m_Var.Subscribe((int)pollTime, dDeadband);
				if (m_Var.GetSubscriptionCount() > 1)
				{
					InitialEvaluationDelay = GetInitialEvaluationDelay();
				}
			}
		}

		public override void Unsubscribe()
		{
			if (m_Var != null)
			{
				m_Var.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
				m_Var.Unsubscribe();
			}
			// The timer handler is removed as well, since a timestamp request may still be open
			// when the alarm is unsubscribed.
			if (m_Timer != null)
			{
				m_Timer.StateChanged -= new IAlarmInput.StateChangedHandler(TimerChangedHandler);
				m_Timer.Unsubscribe();
			}
			base.Unsubscribe();
		}

		/// <summary>Subscribe Transfers the internal IAlarmInputs to new memory addresses</summary>
		/// <param name="pNewAlarmRDB">Address to transfer IAlarmInputs to</param>
		public override unsafe void SwapRDB(AlarmDatabase* pNewAlarmRDB)
		{
			// Each non-null input is given the address of its field in the new database block
			// through SubscribeTransfer.
			HresAlarmDatabase* pDB = (HresAlarmDatabase*)pNewAlarmRDB;
			if (m_Var != null)
			{
				m_Var.SubscribeTransfer(&pDB->Var);
			}
			if (m_Timer != null)
			{
				m_Timer.SubscribeTransfer(&pDB->Timer);
			}
		}


		/// <summary>
		/// Stores the pending queue, status, time and milliseconds in the Hres record and sets
		/// Active so Evaluate pauses. It then listens on the timer input with a deadband of -1.0
		/// and queues a fallback after m_TimerReadTimeoutMs plus m_TimerEvaluationDelay; e.g. with
		/// a delay of 200 the fallback fires after 800 ms.
		/// </summary>
		unsafe void RequestTimestamp(short hQue, short State, int Time, uint milliSec, short Transition)
		{
			HRES *pHres;
			HresAlarmDatabase *db;

			HRESALMRUNTIME *rt = (HRESALMRUNTIME*)m_pAlarmRT;
			pHres = &rt->Hres;
			db = rt->RDB;

			pHres->hQue = hQue;
			pHres->Status = State;
			pHres->Time = Time;
			pHres->milliSec = milliSec;
			pHres->Active = 1;
			rt->NewValue = Transition;

			// An earlier pending timeout is cancelled here and replaced by the new one created
			// below.
			if (m_TimerReadTimeoutTask != null)
			{
				m_TimerReadTimeoutTask.Cancel();
			}
			m_Timer.StateChanged += new IAlarmInput.StateChangedHandler(TimerChangedHandler);
			m_Timer.Subscribe((int)m_pollTime, -1.0);
			// HRESTIME.s_initialised is static, so only the first request made by any evaluator
			// computes m_TimerEvaluationDelay; every other evaluator keeps its delay of 0.
			if (!HRESTIME.s_initialised)
			{
				HRESTIME.s_initialised = true;
				if (m_Timer.GetSubscriptionCount() > 1)
				{
					m_TimerEvaluationDelay = GetInitialEvaluationDelay();
				}
			}

			m_TimerReadTimeoutTask = new Task(TimestampReadTimeout);
			Enqueue(m_TimerReadTimeoutTask, m_TimerReadTimeoutMs + m_TimerEvaluationDelay);
		}

		/// <summary>
		/// A null timeout task means the timeout already completed this transition, so the value is
		/// dropped. If the timer value is not valid, the pending timeout is left to finish the
		/// transition.
		/// </summary>
		void ReceiveTimestamp(Task task)
		{
			if (m_TimerReadTimeoutTask == null)
				return;
			if (false == CalculateTimestamp())
				return;

			if (m_TimerReadTimeoutTask != null)
			{
				m_TimerReadTimeoutTask.Cancel();
				m_TimerReadTimeoutTask = null;
			}
			SetTimestamp();
		}

		/// <summary>
		/// Completes the transition with the time RequestTimestamp stored. Clearing the task
		/// afterwards makes any late ReceiveTimestamp return early.
		/// </summary>
		void TimestampReadTimeout(Task task)
		{
			SetTimestamp();
			m_TimerReadTimeoutTask = null;
		}

		/// <summary>
		/// Replaces the Hres time and milliseconds with values decoded from the timer input
		/// according to HresTimeType. It returns false without changing anything when the timer
		/// element lacks READSUCCESS or WRITESUCCESS.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		unsafe bool CalculateTimestamp()
		{
			uint Tm;
			HRES *pHres;
			uint nOffSet;
			uint Tnow, Toff;
			uint diff;
			ELEMENT* VR;

			HRESALMRUNTIME *rt = (HRESALMRUNTIME*)m_pAlarmRT;
			pHres = &rt->Hres;
			HresAlarmDatabase *db = rt->RDB;

			VR = m_Timer.GetElement();
			Tm = (uint)VR->Value;

			if ((VR->wFlags & (long)((long)ELEMFLAG.READSUCCESS | (long)ELEMFLAG.WRITESUCCESS)) != (long)((long)ELEMFLAG.READSUCCESS | (long)ELEMFLAG.WRITESUCCESS))
			{
				return false;
			}

			switch (HresTimeType)	//set up the HRES record
			{
				// Tm holds two BCD digits each for hours, minutes, seconds and hundredths, from
				// the top byte down; e.g. 0x14302512 gives 14:30:25 and 120 ms, so Time becomes
				// Tnow + 52225. If the decoded hour and Toff differ by more than 12, Tnow first
				// moves 86400 forward when Toff is larger, otherwise back.
				case (int)TIME.DATE:
					Tnow = (uint)UsrTimeSub(pHres->Time, 7);
					Toff = (uint)UsrTimeSub(pHres->Time, 0);
					nOffSet = ((Tm >> 28 & 0x0F) * 10) + ((Tm >> 24 & 0x0F) * 1);

					diff = (Toff > nOffSet) ? (Toff - nOffSet) : (nOffSet - Toff);
					if (diff > 12)
						Tnow = (Toff > nOffSet) ? (Tnow + 86400) : (Tnow - 86400);

					pHres->milliSec = (uint)(((((Tm >> 4 & 0x0F) * 10) + (Tm & 0x0F)) * 10));
					pHres->Time = (int)(Tnow + (nOffSet * 3600) + ((((Tm >> 20 & 0x0F) * 10) + ((Tm >> 16 & 0x0F) * 1)) * 60) + ((((Tm >> 12 & 0x0F) * 10) + ((Tm >> 8 & 0x0F) * 1))));

					break;

				case (int)TIME.MILLISEC:
					pHres->milliSec = Tm;
					break;

				// Same layout as the BCD case, but in decimal digits HHMMSShh: 14302512 gives
				// 14:30:25 and 120 ms.
				case (int)TIME.HHMMSSMIL:
					Tnow = (uint)UsrTimeSub(pHres->Time, 7);
					Toff = (uint)UsrTimeSub(pHres->Time, 0);
					nOffSet = (Tm / 1000000);

					diff = (Toff > nOffSet) ? (Toff - nOffSet) : (nOffSet - Toff);
					if (diff > 12)
						Tnow = (Toff > nOffSet) ? (Tnow + 86400) : (Tnow - 86400);

					pHres->milliSec = ((Tm % 100) * 10);
					pHres->Time = (int)(Tnow + (nOffSet * 3600) + (((Tm / 10000) % 100) * 60) + (((Tm / 100) % 100) * 1));
					break;

				// Here Tm counts milliseconds: 52,225,120 gives 14 h, 30 min, 25 s and 120 ms.
				case (int)TIME.HHMMSS:
					Tnow = (uint)UsrTimeSub(pHres->Time, 7);
					Toff = (uint)UsrTimeSub(pHres->Time, 0);
					nOffSet = (Tm / 3600000);

					diff = (Toff > nOffSet) ? (Toff - nOffSet) : (nOffSet - Toff);
					if (diff > 12)
						Tnow = (Toff > nOffSet) ? (Tnow + 86400) : (Tnow - 86400);

					pHres->milliSec = (Tm % 1000);
					pHres->Time = (int)(Tnow + (nOffSet * 3600) + (((Tm / 60000) % 60) * 60) + (((Tm / 1000) % 60) * 1));
					break;

				// Tm is used as the whole time, with no milliseconds.
				case (int)TIME.SECONDS:
					pHres->Time = (int)Tm;
					pHres->milliSec = 0;
					break;

				// The BCD time of day becomes seconds in nOffSet. When KerTimeCount() - Tnow +
				// Hres24HrDeadBand is below that offset, the timestamp is placed on the day before
				// Tnow.
				case (int)TIME.HHMMSS24:
					Tnow = (uint)UsrTimeSub(pHres->Time, 7);
					nOffSet = (((Tm >> 28 & 0x0F) * 10) + (Tm >> 24 & 0x0F)) * 3600;
					nOffSet += (((Tm >> 20 & 0x0F) * 10) + (Tm >> 16 & 0x0F)) * 60;
					nOffSet += (((Tm >> 12 & 0x0F) * 10) + (Tm >> 8 & 0x0F));
					if (((uint)(KerTimeCount() - Tnow + Hres24HrDeadBand)) < nOffSet)
						Tnow = Tnow - 86400;

					pHres->milliSec = (uint)(((((Tm >> 4 & 0x0F) * 10) + (Tm & 0x0F)) * 10));
					pHres->Time = (int)(Tnow + nOffSet);
					break;

				// Decimal HHMMSShh form of the previous case.
				case (int)TIME.HHMMSS24_MILLISEC:
					Tnow = (uint)UsrTimeSub(pHres->Time, 7);
					nOffSet = ((Tm / 1000000) * 3600) + (((Tm / 10000) % 100) * 60) + (((Tm / 100) % 100) * 1);
					if (((uint)(KerTimeCount() - Tnow + Hres24HrDeadBand)) < nOffSet)
						Tnow = Tnow - 86400;

					pHres->milliSec = (uint)((Tm % 100) * 10);
					pHres->Time = (int)(Tnow + nOffSet);
					break;

				// Millisecond-count form of the previous case.
				case (int)TIME.HHMMSS24_MILLISEC2:
					Tnow = (uint)UsrTimeSub(pHres->Time, 7);
					nOffSet = ((Tm / 3600000) * 3600) + (((Tm / 60000) % 60) * 60) + (((Tm / 1000) % 60) * 1);
					if (((uint)(KerTimeCount() - Tnow + Hres24HrDeadBand)) < nOffSet)
						Tnow = Tnow - 86400;

					pHres->milliSec = (uint)(Tm % 1000);
					pHres->Time = (int)(Tnow + nOffSet);
					break;

				// The decoded value is subtracted from Tnow + 86400 after whole days are removed,
				// and nonzero hundredths borrow one second. E.g. 0x00001530 (15 s, 30 hundredths)
				// gives Time = Tnow + 86400 - 16 and 700 ms, i.e. 15.3 s before that point.
				case (int)TIME.DATE_WINDOWS:
					Tnow = (uint)(UsrTimeSub(pHres->Time, 7) + 86400);

					nOffSet = (((Tm >> 28 & 0x0F) * 10) + (Tm >> 24 & 0x0F)) * 3600;
					nOffSet += (((Tm >> 20 & 0x0F) * 10) + (Tm >> 16 & 0x0F)) * 60;
					nOffSet += (((Tm >> 12 & 0x0F) * 10) + (Tm >> 8 & 0x0F));

					var days = nOffSet / (60 * 60 * 24);
					Tnow = Tnow - (days * 60 * 60 * 24); //take all days into account
					pHres->Time = (int)(Tnow - (nOffSet % (60 * 60 * 24)));
					/* milliseconds */
					if (((((Tm >> 4 & 0x0F) * 10)) + (Tm & 0x0F) * 10) > 0)
					{
						pHres->milliSec = (uint)(1000 - (((((Tm >> 4 & 0x0F) * 10)) + (Tm & 0x0F)) * 10));
						pHres->Time = pHres->Time - 1; //minus a second
					}
					else
					{
						pHres->milliSec = 0;
					}
					break;

				// Decimal HHMMSShh form of the same backward calculation.
				case (int)TIME.DATE_WINDOWS_MILLISEC:
					Tnow = (uint)(UsrTimeSub(pHres->Time, 7) + 86400);

					nOffSet = ((Tm / 1000000) * 3600) + (((Tm / 10000) % 100) * 60) + (((Tm / 100) % 100));
					days = nOffSet / (60 * 60 * 24);
					Tnow = Tnow - (days * 60 * 60 * 24); //take all days into account
					pHres->Time = (int)(Tnow - (nOffSet % (60 * 60 * 24)));

					/* milliseconds */
					if (((Tm % 100) * 10) > 0)
					{
						pHres->milliSec = (uint)(1000 - ((Tm % 100) * 10));
						pHres->Time = pHres->Time - 1; //minus a second
					}
					else
					{
						pHres->milliSec = 0;
					}

					break;

				// Millisecond-count form of the backward calculation; e.g. Tm = 1500 gives Tnow +
				// 86400 - 2 with 500 ms, which is 1.5 s back.
				case (int)TIME.DATE_WINDOWS_MILLISEC2:
					Tnow = (uint)(UsrTimeSub(pHres->Time, 7) + 86400);

					nOffSet = ((Tm / 3600000) * 3600) + (((Tm / 60000) % 60) * 60) + (((Tm / 1000) % 60));
					days = nOffSet / (60 * 60 * 24);
					Tnow = Tnow - (days * 60 * 60 * 24); //take all days into account
					pHres->Time = (int)(Tnow - (nOffSet % (60 * 60 * 24)));

					/* milliseconds */
					if (((Tm % 1000)) > 0)
					{
						pHres->milliSec = (uint)(1000 - ((Tm % 1000)));
						pHres->Time = pHres->Time - 1; //minus a second
					}
					else
					{
						pHres->milliSec = 0;
					}

					break;

				// Any other type keeps the time from the alarm input and drops the milliseconds.
				default:
					pHres->milliSec = 0;
					break;
			}
			return true;
		}

		/// <summary>
		/// Completes the pending transition: it stops listening on the timer input and stores an on
		/// or off time according to the ALMINT_STS_ON bit of the pending status. It then clears
		/// Active so Evaluate resumes, and applies the status with the alarm input's current flags.
		/// </summary>
		unsafe void SetTimestamp()
		{
			HRES *pHres;

			HRESALMRUNTIME *rt = (HRESALMRUNTIME*)m_pAlarmRT;
			pHres = &rt->Hres;
			HresAlarmDatabase *db = rt->RDB;

			//stop listening on other variables.
			m_Timer.StateChanged -= new IAlarmInput.StateChangedHandler(TimerChangedHandler);
			m_Timer.Unsubscribe();

			if ((pHres->Status & ALMINT_STS_ON) != 0)
			{
				AlmRuntimeSetOnTime((ALMRUNTIME*)rt, (uint)pHres->Time, pHres->milliSec);
			}
			else
			{
				AlmRuntimeSetOffTime((ALMRUNTIME*)rt, (uint)pHres->Time, pHres->milliSec);
			}
			/* Reset the HRES  statistic */
			pHres->Active = 0;

			SetAlarmState(pHres->Status, (ulong)m_Var.GetElement()->wFlags);
		}

		void AlarmInputChangedHandler(IAlarmInput var)	//called when any var is changed
		{
			OnAlarmInputChanged();
		}
		void TimerChangedHandler(IAlarmInput var)	//called when any var is changed
		{
			// Each timer change queues its own ReceiveTimestamp; calls after the first successful
			// one return early because the timeout task is then null.
			ITask Task = new Task(ReceiveTimestamp);
			Enqueue(Task, m_TimerEvaluationDelay);
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
		{
			if (bDisposing)
			{
				try
				{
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
