namespace Tests.Msclr
{
    using System.IO;
    using msclr.interop;
    using Xunit;

    /// <summary>003's marshalling context: a string handed to native code as UTF-16 and let go with the context.</summary>
    public class InteropTests
    {
        [Fact]
        public unsafe void AStringGoesNativeAsUtf16AndTheContextReleasesWhatItHolds()
        {
            var stream = new MemoryStream();
            char* text;
            using (var context = new marshal_context())
            {
                context._clean_up_list.AddLast(new UnicodeStringMarshaler(&text, "Pump1 Überlauf"));
                context._clean_up_list.AddLast(new object());
                context._clean_up_list.AddLast(stream);
                Assert.Equal("Pump1 Überlauf", new string(text));
                Assert.True(stream.CanRead);
            }
            // Everything disposable in the list is disposed with the context; anything else is skipped.
            Assert.False(stream.CanRead);
        }
    }
}
