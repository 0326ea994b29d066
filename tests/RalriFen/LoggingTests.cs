/*
 * Tests LogHelper's file logging and the VariantHelpers type mapping. Source is the logging source
 * handed to LogHelper: it wraps an NLog logger and adds a Node property that shows up in each line
 * as "[Node: N1]". Each logging test writes into its own temporary folder. It sets
 * LogManager.Configuration to null before reading the files, so they are closed and their closing
 * lines are written. The finally block repeats that reset and deletes the folder even when an
 * assertion fails.
 */
namespace Tests.RalriFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::RalriFen.Logging;
    using global::RalriFen.Util;
    using NLog;
    using Xunit;

    public class LoggingTests
    {
        private class Source : ILoggingSource
        {
            public Source(string name) { this.Log = LogManager.GetLogger(name); }

            public Logger Log { get; }

            /// <summary>
            /// Whatever is put in this dictionary appears in the formatted line; the assertions
            /// expect "[Node: N1]".
            /// </summary>
            public void AddLogProperties(IDictionary<object, object> properties) { properties["Node"] = "N1"; }
        }

        [Fact]
        public void MessagesLandInTheFileAndItRotatesPastTheMaximumSize()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // A log left from an earlier run becomes the second generation.
                File.WriteAllText(Path.Combine(dir, "run_001.log"), "earlier run");
                // Files get a three-digit number before the extension, so run.log is written as
                // run_001.log, run_002.log and so on.
                LogHelper.InitializeLogging(Path.Combine(dir, "run.log"), 1024 * 1024, 2, 1, null);
                var source = new Source("Test.Source");
                LogHelper.LogInfo(source, "hello {0}", 42);
                LogHelper.LogWarn(source, "careful");
                LogHelper.LogErrorException(source, new InvalidOperationException("boom"), "failed");
                var line = new string('x', 1000);
                // 2500 lines of 1000 characters is about 2,500,000 characters, more than twice the
                // 1,048,576-byte limit, so writing spills into a third file.
                for (int i = 0; i < 2500; i++)
                {
                    LogHelper.LogInfo(source, line);
                }

                LogHelper.LogInfo(source, "last line");
                // Closing the configuration here writes the "Logging stopped at" line asserted in
                // the last file.
                LogManager.Configuration = null;

                Assert.Equal("earlier run", File.ReadAllText(Path.Combine(dir, "run_001.log_2")));
                // Three files were written; only the newest two are kept.
                Assert.False(File.Exists(Path.Combine(dir, "run_001.log")));
                var second = File.ReadAllText(Path.Combine(dir, "run_002.log"));
                // The rotation notice gives the limit in MB with two decimals; 1024 * 1024 bytes
                // reads as 1.00.
                Assert.Contains("maximum file size (1.00 MB) exceeded", second);
                var third = File.ReadAllText(Path.Combine(dir, "run_003.log"));
                Assert.Contains("[Test.Source] [Node: N1] last line", third);
                Assert.Contains("Logging stopped at", third);
            }
            finally
            {
                LogManager.Configuration = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FirstLinesCarryTheMessagesAndTheException()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // With this dictionary, Warned.One logs only at Warn and above, and a logger the
                // pattern does not match, such as Other, writes nothing even at Error.
                LogHelper.InitializeLogging(Path.Combine(dir, "a.txt"), 1024 * 1024, 0, 0, new Dictionary<string, LogLevel> { { "Warned.*", LogLevel.Warn } });
                LogHelper.LogInfo(new Source("Warned.One"), "not logged");
                LogHelper.LogWarn(new Source("Warned.One"), "careful {0} {1}", 1, 2);
                LogHelper.LogErrorException(new Source("Warned.One"), new InvalidOperationException("boom"), "failed");
                LogHelper.LogError(new Source("Other"), "not matched");
                LogManager.Configuration = null;

                var text = File.ReadAllText(Path.Combine(dir, "a_001.txt"));
                // A new file begins with the start line before any message.
                Assert.StartsWith("Logging started at", text);
                Assert.DoesNotContain("not logged", text);
                Assert.DoesNotContain("not matched", text);
                Assert.Contains("[Warned.One] [Node: N1] careful 1 2", text);
                // An exception is logged as its type and message between triple asterisks.
                Assert.Contains("*** System.InvalidOperationException: boom ***", text);
            }
            finally
            {
                LogManager.Configuration = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void BadArgumentsAreRefusedWithTheResourceText()
        {
            // A size below 1 MB is refused with ParamName "maximumFileSize"; a negative count and
            // an empty path are refused as well.
            var e = Assert.Throws<ArgumentException>(() => LogHelper.InitializeLogging("x.log", 1000, 1, 1, null));
            Assert.Equal("maximumFileSize", e.ParamName);
            Assert.StartsWith("The maximum file size must be at least 1 MB", e.Message);
            e = Assert.Throws<ArgumentException>(() => LogHelper.InitializeLogging("x.log", 1024 * 1024, -1, 1, null));
            Assert.StartsWith("The value cannot be negative.", e.Message);
            e = Assert.Throws<ArgumentException>(() => LogHelper.InitializeLogging(string.Empty, 1024 * 1024, 1, 1, null));
            Assert.StartsWith("The value cannot be empty.", e.Message);
        }

        [Fact]
        public void VarTypesMapToClrTypesAndBack()
        {
            // An array maps as the element's VarType with VT_ARRAY set on top, and VT_DATE pairs
            // with DateTimeOffset. Each pair is checked in both directions.
            var pairs = new Dictionary<VarType, Type>
            {
                { VarType.VT_BOOL, typeof(bool) },
                { VarType.VT_I4, typeof(int) },
                { VarType.VT_UI8, typeof(ulong) },
                { VarType.VT_R8, typeof(double) },
                { VarType.VT_DATE, typeof(DateTimeOffset) },
                { VarType.VT_BSTR | VarType.VT_ARRAY, typeof(string[]) },
                { VarType.VT_VARIANT | VarType.VT_ARRAY, typeof(object[]) },
            };
            foreach (var pair in pairs)
            {
                Assert.Equal(pair.Value, VariantHelpers.VarTypeToClrType(pair.Key));
                Assert.Equal(pair.Key, VariantHelpers.ClrTypeToVarType(pair.Value));
            }

            // VT_EMPTY maps to void in one direction only, while VT_NULL and DateTime have no
            // mapping and throw NotImplementedException.
            Assert.Equal(typeof(void), VariantHelpers.VarTypeToClrType(VarType.VT_EMPTY));
            Assert.Throws<NotImplementedException>(() => VariantHelpers.VarTypeToClrType(VarType.VT_NULL));
            Assert.Throws<NotImplementedException>(() => VariantHelpers.ClrTypeToVarType(typeof(DateTime)));
        }
    }
}
