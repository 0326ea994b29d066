using Torleren.Platform.Transport;

namespace Torleren.PelnoVik.PlatformTran
{
    /// <summary>
    /// The messages the platform's tran sessions exchange.
    /// </summary>
    public static class PlatformMessages
    {
        /// <summary>
        /// A native tran message carried over a session: its type, and a copy of its bytes
        /// (null when it has none) with their count.
        /// </summary>
        public class TranEncapsulationMessage : IMessage
        {
            public short Type { get; set; }

            public byte[] Data { get; set; }

            public int Length { get; set; }
        }
    }
}
