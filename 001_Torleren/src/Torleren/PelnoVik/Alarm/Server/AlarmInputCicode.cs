/*
 * Alarm input built around a native CICODE pointer, a result ELEMENT and a native wrapper used for
 * subscription callbacks. Dispose(true) deletes the element and then the wrapper, while
 * Dispose(false) releases only the wrapper. StateChanged is raised through RaiseStateChanged, and
 * NotOperator reports 0.
 */
using System;
using Torleren.Diagnostics;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmInputCicode : IAlarmInput, IAlarmInputPolled, IDisposable
    {
        private unsafe CICODE* m_pCicode;
        private sbyte m_outputType;
        private unsafe AlarmInputCicodeSubscribedWrapper* m_pThisNative;
        private bool m_bSubscribed;
        private bool m_bStartupEvaluationDone;


        static private ScaleMode m_scaleMode;
        static private bool m_bMustCount;
        static private bool m_bWriteLocal;
        static private bool m_bRoundToFormat;
        static private bool m_bLightweight;



        unsafe private ELEMENT* m_pElement;
        private IAlarmEngine m_engine;
        private bool m_polled;

        /// <summary>
        /// These static options are shared by every instance: lightweight starts on, and the other
        /// flags and the scale mode start at their defaults.
        /// </summary>
        static AlarmInputCicode()
        {
            m_bLightweight = true;
            m_bRoundToFormat = false;
            m_bWriteLocal = false;
            m_bMustCount = false;
            m_scaleMode = default(ScaleMode);
        }

        #region Constructors
        public unsafe AlarmInputCicode(CICODE* pCicode, sbyte outputType, IAlarmEngine engine, bool polled)
        {
            this.Initialize(pCicode, outputType, engine, polled);
        }

        /// <summary>
        /// Same as the four-argument form, with no engine and polled set to false.
        /// </summary>
        public unsafe AlarmInputCicode(CICODE* pCicode, sbyte outputType)
        {
            this.Initialize(pCicode, outputType, null, false);
        }

        #endregion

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

        /// <summary>
        /// Deletes the element but only clears m_pCicode without deleting it, then releases the
        /// native wrapper through Cleanup.
        /// </summary>
        private unsafe void Destroy()
        {
            NativeFunctions.delete(this.m_pElement);
            this.m_pElement = null;
            this.m_pCicode = null;

            this.Cleanup(); 
        }

        private unsafe void Cleanup()
        {
            if (this.m_pThisNative != null)
            {
                // The wrapper's handle slot is cleared before the wrapper is deleted, so the
                // native side no longer reaches this managed object. Clearing the field afterwards
                // makes a second Cleanup a no-op.
                NativeFunctions.SetGcHandleTarget((NativeHandleSlot*)this.m_pThisNative, null);
                AlarmInputCicodeSubscribedWrapper* native = this.m_pThisNative;
                if (native != null)
                {
                    NativeFunctions.delete(native, 1);
                }
                this.m_pThisNative = null;
            }

        }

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

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IAlarmInput Members

        public virtual unsafe ELEMENT* GetElement()
        {
            return this.m_pElement;
        }

        /// <summary>
        /// Every instance returns 0 here, unlike inputs that read a bNot value.
        /// </summary>
        public virtual byte NotOperator()
        {
            return 0;
        }
        #endregion
    }
}
