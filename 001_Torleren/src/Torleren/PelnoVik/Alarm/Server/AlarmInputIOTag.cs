/*
 * Alarm input fed by an I/O tag subscription. A static map from subscription handle to input lets
 * NotifySubscription route a change callback to its input. That input copies the tag value into
 * its ELEMENT at m_arrayOffset and raises StateChanged when the copy succeeds. Dispose(true)
 * deletes both the tag reference and the element.
 */
using System;
using System.Collections.Generic;
using Torleren.Diagnostics;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmInputIOTag : IAlarmInput, IDisposable
    {
        private unsafe TAGREF* m_pTagRef;
        private byte m_bNot;
        private int m_arrayOffset;
        private int m_pollTime;
        private double m_deadBand;

        static private ScaleMode m_scaleMode;
        static private bool m_bMustCount;
        static private bool m_bWriteLocal;
        static private bool m_bRoundToFormat;
        static private bool m_bLightweight;


        private unsafe ELEMENT* m_pElement;

        /// <summary>
        /// Shared by all instances; NotifySubscription ignores any handle that is not in the map.
        /// </summary>
        static private Dictionary<int, AlarmInputIOTag> m_subsToInputMap;

        static AlarmInputIOTag()
        {
            m_bLightweight = true;
            m_bRoundToFormat = false;
            m_bWriteLocal = false;
            m_bMustCount = false;
            m_scaleMode = default(ScaleMode);
            m_subsToInputMap = new Dictionary<int, AlarmInputIOTag>();
        }

        public virtual event IAlarmInput.StateChangedHandler StateChanged;

        protected virtual void RaiseStateChanged(IAlarmInput input)
        {
            IAlarmInput.StateChangedHandler handler = StateChanged;
            if (handler != null)
            {
                handler(input);
            }
        }

        public virtual unsafe ELEMENT* GetElement()
        {
            return m_pElement;
        }

        public virtual byte NotOperator()
        {
            return m_bNot;
        }

        /// <summary>
        /// An hSubsTag of -1 marks no active subscription and gives 0; any other handle gives 1.
        /// The method dereferences m_pTagRef, so it needs the tag reference Cleanup deletes.
        /// </summary>
        public virtual unsafe int GetSubscriptionCount()
        {
            int rc;

            if (m_pTagRef->hSubsTag == -1)
            {
                rc = 0;
            }
            else
            {
                rc = 1;
            }

            return rc;
        }

        #region Subscription code


        public static void NotifySubscription(int hSubs)
        {
            AlarmInputIOTag input = null;

            if (m_subsToInputMap.ContainsKey(hSubs))
            {
                input = m_subsToInputMap[hSubs];
                input.SubscriptionChanged();
            }
        }

        private unsafe void SubscriptionChanged()
        {
            // Listeners are told only when the copy returns 0; any other return raises no event.
            if (NativeFunctions.TagRefGetValueAsElement(m_pTagRef, m_pElement, m_arrayOffset) == 0)
            {
                this.RaiseStateChanged(this);
            }
        }

        #endregion
        
        

        #region Destructor Code

        private unsafe void Cleanup()
        {
            NativeFunctions.delete(m_pTagRef);
            m_pTagRef = null;
            NativeFunctions.delete(m_pElement);
            m_pElement = null;
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
        }

        #endregion

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
