/*
 * Implements Telerik's window interop interface by reporting a native owner-window handle fixed at
 * construction, with zero offsets for position.
 */
using System;
using Telerik.Windows.Controls;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// InteropabilityAdapter
    /// </summary>
    public class WinFormsInteropabilityAdapter : IWindowInteropabilityAdapter
    {
        private IntPtr _ownerWindowHandle;

        /// <summary>
        /// Constructor
        /// </summary>
        public WinFormsInteropabilityAdapter(IntPtr ownerWindowHandle)
        {
            // The handle is stored as given and never changes afterwards.
            _ownerWindowHandle = ownerWindowHandle;
        }

        /// <summary>
        /// AbsoluteLeft
        /// </summary>
        public int AbsoluteLeft
        {
            get
            {
                // Both offsets are always zero, whatever the owner window's position.
                return 0;
            }
        }

        /// <summary>
        /// AbsoluteTop
        /// </summary>
        public int AbsoluteTop
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Handle
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                // Returns exactly the handle passed to the constructor.
                return _ownerWindowHandle;
            }
        }
    }
}
