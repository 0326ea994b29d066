/*
 * Holds a byte array and computes its MD5 digest afresh on each read of the fingerprint, never
 * caching it.
 */
namespace RalriFen.Client.Advanced
{
    /// <summary>The MD5 finger print of a value.</summary>
    internal sealed class MD5
    {
        public byte[] Value { get; set; }

        public byte[] FingerPrintAsBytes
        {
            get
            {
                // Value must be set first, since ComputeHash throws on a null array.
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return md5.ComputeHash(Value);
            }
        }
    }
}
