/*
 * Declares user32 functions and the WINDOWPLACEMENT layout they share. With them, managed code can
 * save and restore a window's placement, bring a window to the foreground, and move through
 * windows by z-order, parent and owning process.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// The WINDOWPLACEMENT structure of user32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindowPlacement
    {
        /// <summary>
        /// Values of the SW_ show commands: 0 hide, 1 show normal, 2 minimized, 3 maximized, 9
        /// restore.
        /// </summary>
        public enum WindowPlacementState
        {
            Hide = 0,
            Normal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            ShowRestored = 9
        }

        /// <summary>
        /// Must hold the structure's size, for example from Marshal.SizeOf, before
        /// GetWindowPlacement or SetWindowPlacement is called.
        /// </summary>
        public int Length;
        public int Flags;
        public WindowPlacementState ShowCmd;
        public Point MinPosition;
        public Point MaxPosition;
        /// <summary>
        /// Rectangle has the same four ints as RECT, so through this layout its Width and Height
        /// receive the right and bottom edges.
        /// </summary>
        public Rectangle NormalPosition;
    }

    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WindowPlacement placement);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPlacement(IntPtr hWnd, ref WindowPlacement placement);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// command takes a GW_ value; the result is IntPtr.Zero when no such window exists.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint command);
    }
}
