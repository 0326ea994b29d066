using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    public static class CommonTimeMethods
    {
        /// <summary>
        /// The time request a client sends to the time service, which answers with a SystemTime.
        /// </summary>
        public const string TimeRequest = "TIME\r\n";

        public static DateTime SystemTimeToDateTime(SystemTime time)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Milliseconds, DateTimeKind.Utc);
        }

        public static SystemTime DateTimeToSystemTime(DateTime time)
        {
            time = time.ToUniversalTime();
            return new SystemTime
            {
                Year = (ushort)time.Year, Month = (ushort)time.Month, DayOfWeek = (ushort)time.DayOfWeek, Day = (ushort)time.Day,
                Hour = (ushort)time.Hour, Minute = (ushort)time.Minute, Second = (ushort)time.Second, Milliseconds = (ushort)time.Millisecond
            };
        }

        /// <summary>
        /// Tells whether the name is this computer: its host name, "localhost", or an address of
        /// one of its network interfaces. A node cannot be its own time source.
        /// </summary>
        public static bool IsTimeSourceLocal(string timeSource)
        {
            if (string.Equals(timeSource, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(timeSource, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(timeSource, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress address;
            if (!IPAddress.TryParse(timeSource, out address))
            {
                return false;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.Equals(address));
        }
    }
}
