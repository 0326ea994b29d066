/*
 * Supplies thin forwarding wrappers for reporting and resetting user hardware errors, plus a
 * matcher that tests whether a parameter block describes the same error.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
    {
        /// <summary>
        /// Passes 0 and -1 as the two extra arguments of ErrUsrHwExCluster.
        /// </summary>
        internal static unsafe short ErrUsrHwCluster(short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc, short hCluster)
        {
            return (ErrUsrHwExCluster(hDevice, error, sErrPage, sErrDesc, 0, -1, hCluster));
        }

        /// <summary>
        /// Returns 1 when command, device, error and device type all match the block. For the
        /// active command, the page and description, compared up to 65 characters, and the cluster
        /// name, up to 32, must also match, and a null argument matches only an empty field.
        /// </summary>
        internal static unsafe byte MatchHwParams(UsrHwParams* pParams, short command, short hDevice, short error, sbyte* sErrPage, sbyte* sErrDesc, short DeviceType, sbyte* sClusterName)
        {
            bool bRes = false;
            bool bResPage = true;
            bool bResDesc = true;
            bool bResCluster = true;

            if ((pParams != null) &&
                (Marshal.ReadInt16((IntPtr)pParams, 12) == command) &&
                (Marshal.ReadInt16((IntPtr)pParams, 14) == hDevice) &&
                (Marshal.ReadInt16((IntPtr)pParams, 16) == error) &&
                (Marshal.ReadInt16((IntPtr)pParams, 148) == DeviceType))
                bRes = true;

            if ((command == (short)USRHWMSG._UsrHwActive) && bRes)
            {
                if (sErrPage != null)
                    bResPage = ((strncmp((sbyte*)pParams + 18, sErrPage, 65)) == 0);
                else
                    bResPage = (*((sbyte*)pParams + 18) == '\u0000');

                // Each text check runs only if the one before passed; a skipped check stays true,
                // and the final test needs all three.
                if (bResPage)
                {
                    if (sErrDesc != null)
                        bResDesc = ((strncmp((sbyte*)pParams + 83, sErrDesc, 65)) == 0);
                    else
                        bResDesc = (*((sbyte*)pParams + 83) == '\u0000');
                }

                if (bResDesc)
                {
                    if (sClusterName != null)
                        bResCluster = ((strncmp((sbyte*)pParams + 150, sClusterName, 32)) == 0);
                    else
                        bResCluster = (*((sbyte*)pParams + 150) == '\u0000');
                }

                if (bResPage && bResDesc && bResCluster)
                    bRes = true;
                else
                    bRes = false;
            }
            return (Convert.ToByte(bRes));
        }

        internal static short ErrUsrHwReset(short hDevice, short error, short DeviceType)
        {
            // Passes -1 as the cluster handle.
            return (ErrUsrHwClusterReset(hDevice, error, DeviceType, -1));
        }
    }
