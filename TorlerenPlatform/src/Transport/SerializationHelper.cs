namespace Torleren.Platform.Transport
{
    using System.Text;

    public static class SerializationHelper
    {
        /// <summary>
        /// The bytes a string's characters take in a message in the given encoding; a null string
        /// takes none.
        /// </summary>
        public static int GetByteCount(string value, Encoding encoding)
        {
            return value == null ? 0 : encoding.GetByteCount(value);
        }
    }
}
