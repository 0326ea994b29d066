using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// The status codes of the server protocol and the platform calls the library makes, written in
    /// managed code so that they work under Mono as well as on Windows.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>The status codes the server returns.</summary>
        internal enum HRESULT : uint
        {
            S_OK = 0,
            S_FALSE = 1,
            SCX_S_REPLY_WITH_SERVER_VERSION = 0x00040200,
            SCX_E_DB_CHECK_FAILED = 0x80040201,
            SCX_E_SERVER_STATE = 0x80040202,
            SCX_E_NO_LICENCE = 0x80040203,
            SCX_E_NO_PROXY_LINK = 0x80040204,
            SCX_E_INVALID_CLIENT_VERSION = 0x80040205,
            SCX_E_INVALID_INTERFACE_TYPE = 0x80040206,
            RPC_E_SERVERFAULT = 0x80010105
        }

        internal const uint TIME_ZONE_ID_UNKNOWN = 0;
        internal const uint TIME_ZONE_ID_STANDARD = 1;
        internal const uint TIME_ZONE_ID_DAYLIGHT = 2;
        internal const uint TIME_ZONE_ID_INVALID = 0xFFFFFFFF;

        internal struct SYSTEMTIME
        {
            public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        internal struct TIME_ZONE_INFORMATION
        {
            public int Bias;
            public string StandardName;
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            public string DaylightName;
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        static readonly Dictionary<IntPtr, Icon> icons = new Dictionary<IntPtr, Icon>();

        /// <summary>A failure has the top bit set.</summary>
        internal static bool HRESULTFailed(HRESULT status)
        {
            return ((uint)status & 0x80000000) != 0;
        }

        /// <summary>The local time zone as the Windows call gives it: biases in minutes west of UTC.</summary>
        internal static uint GetTimeZoneInformation(out TIME_ZONE_INFORMATION timeZoneInformation)
        {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            timeZoneInformation = new TIME_ZONE_INFORMATION
            {
                Bias = -(int)zone.BaseUtcOffset.TotalMinutes,
                StandardName = zone.StandardName,
                DaylightName = zone.DaylightName
            };

            DateTime now = DateTime.Now;
            foreach (TimeZoneInfo.AdjustmentRule rule in zone.GetAdjustmentRules())
            {
                if (rule.DateStart > now || rule.DateEnd < now)
                    continue;
                timeZoneInformation.DaylightBias = -(int)rule.DaylightDelta.TotalMinutes;
                timeZoneInformation.DaylightDate = ToSystemTime(rule.DaylightTransitionStart);
                timeZoneInformation.StandardDate = ToSystemTime(rule.DaylightTransitionEnd);
                return zone.IsDaylightSavingTime(now) ? TIME_ZONE_ID_DAYLIGHT : TIME_ZONE_ID_STANDARD;
            }
            return TIME_ZONE_ID_UNKNOWN;
        }

        static SYSTEMTIME ToSystemTime(TimeZoneInfo.TransitionTime transition)
        {
            return new SYSTEMTIME
            {
                wMonth = (short)transition.Month,
                wDayOfWeek = (short)transition.DayOfWeek,
                wDay = (short)(transition.IsFixedDateRule ? transition.Day : transition.Week),
                wHour = (short)transition.TimeOfDay.Hour,
                wMinute = (short)transition.TimeOfDay.Minute
            };
        }

        /// <summary>
        /// Makes an icon of the size asked for from the bits of one icon resource; zero when the bits
        /// are not an icon. The handle stays valid until <see cref="DestroyIcon"/>.
        /// </summary>
        internal static IntPtr CreateIconFromResourceEx(byte[] presbits, int dwResSize, bool fIcon, int dwVer, int cxDesired, int cyDesired, int flags)
        {
            // An icon file holding the one image.
            var file = new MemoryStream();
            var writer = new BinaryWriter(file);
            writer.Write((short)0);
            writer.Write((short)(fIcon ? 1 : 2));
            writer.Write((short)1);
            writer.Write((byte)cxDesired);
            writer.Write((byte)cyDesired);
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(dwResSize);
            writer.Write(22);
            writer.Write(presbits, 0, dwResSize);
            file.Position = 0;
            try
            {
                var icon = new Icon(file, cxDesired, cyDesired);
                lock (icons)
                    icons[icon.Handle] = icon;
                return icon.Handle;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        internal static bool DestroyIcon(IntPtr hIcon)
        {
            Icon icon;
            lock (icons)
            {
                if (!icons.TryGetValue(hIcon, out icon))
                    return false;
                icons.Remove(hIcon);
            }
            icon.Dispose();
            return true;
        }
    }
}
