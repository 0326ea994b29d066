/*
 * Tests Module1 helpers from the assembly reached through the ZalvoTo alias. ParseColor turns an
 * "R,G,B" string into a colour or falls back to a given known colour. Another pair of helpers
 * picks identity and term files by the thread's current culture. The second test writes files into
 * a res folder beside that assembly and switches the culture, then restores both afterwards.
 */
extern alias ZalvoTo;

namespace Tests.ZalvoTo
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using ZalvoTo::Torleren.PelnoVik.ZalvoTo;
    using Module1 = ZalvoTo::Module1;
    using Xunit;

    /// <summary>009's identity window helpers: colour settings and the identity and term files chosen per culture.</summary>
    public class IdentityTests
    {
        [Fact]
        public void AColourSettingIsParsedOrFallsBackToItsDefault()
        {
            // Three numbers from 0 to 255 give that colour; a non-numeric part, 300, only two
            // parts or null each give the Window default.
            Assert.Equal(Color.FromArgb(255, 128, 0), (Color)Module1.ParseColor("255,128,0", (int)KnownColor.Window));
            Assert.Equal(Color.FromKnownColor(KnownColor.Window), (Color)Module1.ParseColor("255,x,0", (int)KnownColor.Window));
            Assert.Equal(Color.FromKnownColor(KnownColor.Window), (Color)Module1.ParseColor("300,0,0", (int)KnownColor.Window));
            Assert.Equal(Color.FromKnownColor(KnownColor.Window), (Color)Module1.ParseColor("255,128", (int)KnownColor.Window));
            Assert.Equal(Color.FromKnownColor(KnownColor.Window), (Color)Module1.ParseColor(null, (int)KnownColor.Window));
        }

        [Fact]
        public void TheIdentityAndTermFilesOfTheCurrentCultureComeFirst()
        {
            // Expected paths are built from this folder, so it is created beside the assembly, and
            // only the de files are written.
            string res = Path.Combine(Path.GetDirectoryName(typeof(Module1).Assembly.Location), "res");
            Directory.CreateDirectory(res);
            File.WriteAllText(Path.Combine(res, "Identity.de.xml"), "<identity/>");
            File.WriteAllText(Path.Combine(res, "Terms.de.rtf"), "terms");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                var terms = new Dictionary<string, TermFileInfo>
                {
                    { "en", new TermFileInfo { _termName = "Terms", _location = @"res\Terms.en.rtf" } },
                    { "de", new TermFileInfo { _termName = "Bedingungen", _location = @"res\Terms.de.rtf" } },
                };
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // With de-DE the identity path is the de file, and with fr-FR it falls back to
                // res\Identity.xml.
                Assert.Equal(@"res\Identity.de.xml", Module1.GetIdentityXml());
                // The de entry comes first under its _termName with a full path; the en entry
                // follows with a null path because its file was not written.
                var files = new List<KeyValuePair<string, string>>(Module1.CreateTermFileDictionary(terms));
                Assert.Equal("Bedingungen", files[0].Key);
                Assert.Equal(Path.Combine(res, "Terms.de.rtf"), files[0].Value);
                Assert.Null(files[1].Value);                       // listed, though it is not there

                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                Assert.Equal(@"res\Identity.xml", Module1.GetIdentityXml());
                // With no fr entry, the en entry's name comes first.
                Assert.Equal("Terms", new List<string>(Module1.CreateTermFileDictionary(terms).Keys)[0]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                // Removes res and everything in it.
                Directory.Delete(res, true);
            }
        }
    }
}
