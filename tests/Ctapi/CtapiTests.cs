/*
 * Drives a CTAPIBackgroundWorker against a small data file written for each test. Each test first
 * starts a session through Start, then issues table reads, Cicode calls or Stop. Every task is
 * queued and waited for before its Result and Error are checked. A failure is read by turning the
 * task's Win32 error into a CT_ERROR with Error. The constructor writes the file and sets
 * CTAPI_DATA to its path before any test body runs; the last test needs no session and checks
 * command text and error mapping directly.
 */
namespace Tests.Ctapi
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using JaldeMex.CTAPIWrapper;
    using Torleren.Platform.Tasks;
    using Xunit;

    public class CtapiTests : IDisposable
    {
        private readonly string _data = Path.GetTempFileName();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own worker and queue,
        /// and Dispose releases them.
        /// </summary>
        private readonly CTAPIBackgroundWorker _worker = new CTAPIBackgroundWorker(TaskManager.Default.CreateQueue("CTAPI"));

        public CtapiTests()
        {
            // The assertions below are tied to this content: Pump1 and Fan1 are the only rows with
            // SCHEDULED=1, Fan1 is the only one in cluster C2, and the user entry supplies the
            // name UserInfo returns and the password Start checks.
            File.WriteAllText(_data, "[server]\nhost=127.0.0.1\n[users]\nOperator=secret\n" +
                "[table EQUIP]\nNAME,CLUSTER,SCHEDULED,MODE\nPump1,C1,1,0\nPump2,C1,0,1\nFan1,C2,1,0\n");
            Environment.SetEnvironmentVariable("CTAPI_DATA", _data);
        }

        public void Dispose()
        {
            // The worker is disposed before the data file is deleted.
            _worker.Dispose();
            File.Delete(_data);
        }

        /// <summary>
        /// Task errors are Win32 codes, so every error assertion passes through this conversion to
        /// compare against CT_ERROR members.
        /// </summary>
        private static CTAPIErrors.CT_ERROR Error(CTAPITask task)
        {
            return CTAPIErrors.Win32ToCtError(task.Error);
        }

        /// <summary>
        /// Blocks until the start task has run and returns it, so callers can read Result and
        /// Error.
        /// </summary>
        private CTAPITask Start(string password)
        {
            CTAPITask start = _worker.Start("127.0.0.1", "Operator", password, TorlerenDisplayMode.TorlerenMode_PelnoVik_DisplayClient);
            start.EnqueueAndWait();
            return start;
        }

        private CTAPICicodeTask Call(CicodeFunctionDefinition function, StringBuilder result)
        {
            // The builder's own Capacity is passed as the result length. One builder can be reused
            // across calls: the later test expects its text to go from "Operator" to "3".
            CTAPICicodeTask call = _worker.ExecuteCicode(function, 0, result, result.Capacity);
            call.EnqueueAndWait();
            return call;
        }

        [Fact]
        public void ASessionStartsAndAWrongPasswordIsRefused()
        {
            // The refused start comes first, showing that a failed attempt does not stop the same
            // worker from starting a session right after.
            CTAPITask refused = Start("wrong");
            Assert.False(refused.Result);
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_INVALID_PASSWORD, Error(refused));
            Assert.True(Start("secret").Result);
            Assert.True(Call(new CicodeFunctionDefinition("UserInfo", "1"), new StringBuilder(64)).Result);
        }

        [Fact]
        public void ATableIsReadWithItsFilterAndFields()
        {
            Start("secret");
            // Rows come back in file order, with columns in the order the field names are given;
            // joining them gives "Pump1|C1" and "Fan1|C2", while Pump2 drops out because its
            // SCHEDULED is 0.
            CTAPIGetTableTask table = _worker.GetTable("EQUIP", "SCHEDULED=1", null, "NAME", "CLUSTER");
            table.EnqueueAndWait();
            Assert.True(table.Result);
            Assert.Equal(new[] { "Pump1|C1", "Fan1|C2" }, table.Table.Select(r => string.Join("|", r.Columns)));

            // Adding "C2" leaves only Fan1, the one scheduled row whose CLUSTER is C2.
            table = _worker.GetTable("EQUIP", "SCHEDULED=1", "C2", "NAME");
            table.EnqueueAndWait();
            Assert.Equal(new[] { "Fan1" }, table.Table.Select(r => r.Columns.Single()));

            // One unknown field fails the whole read, and an unknown table below gives the same
            // error code.
            table = _worker.GetTable("EQUIP", "SCHEDULED=1", null, "NAME", "MISSING");
            table.EnqueueAndWait();
            Assert.False(table.Result);
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME, Error(table));

            table = _worker.GetTable("NOTABLE", null, null, "NAME");
            table.EnqueueAndWait();
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME, Error(table));
        }

        [Fact]
        public void AFunctionRunsWithItsArgumentsAndAnUnknownOneGivesItsError()
        {
            Start("secret");
            var result = new StringBuilder(64);
            Assert.True(Call(new CicodeFunctionDefinition("UserInfo", "1"), result).Result);
            Assert.Equal("Operator", result.ToString());
            // Arguments may mix strings and numbers; the value set here is read back by the next
            // call through the same result builder.
            Assert.True(Call(new CicodeFunctionDefinition("EquipSetProperty", "Pump2", "Mode", "3", "C1"), result).Result);
            Assert.True(Call(new CicodeFunctionDefinition("EquipGetProperty", "Pump2", "Mode", 0, "C1"), result).Result);
            Assert.Equal("3", result.ToString());

            // An unknown function name and an unknown equipment name map to different errors.
            CTAPICicodeTask unknown = Call(new CicodeFunctionDefinition("NoSuchFunction", 1), result);
            Assert.False(unknown.Result);
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_INVALID_FUNCTION, Error(unknown));
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_OBJECT_NOT_FOUND, Error(Call(new CicodeFunctionDefinition("EquipGetProperty", "Nothing", "Mode", 0, "C1"), result)));
        }

        [Fact]
        public void StopEndsTheSession()
        {
            Start("secret");
            // After Stop succeeds, a later call on the same worker fails with CT_ERROR_NO_SERVER
            // and does not start a new session.
            CTAPITask stop = _worker.Stop();
            stop.EnqueueAndWait();
            Assert.True(stop.Result);
            CTAPICicodeTask late = Call(new CicodeFunctionDefinition("UserInfo", "1"), new StringBuilder(64));
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_NO_SERVER, Error(late));
        }

        [Fact]
        public void CommandsQuoteTheirStringsAndErrorsMapFromWin32()
        {
            // Strings are wrapped in double quotes, an embedded quote gets a ^ before it and a ^
            // is doubled: a"b becomes "a^"b" and c^d becomes "c^^d". A number is written bare, and
            // null leaves an empty slot between commas.
            Assert.Equal("F(\"a^\"b\",2,,\"c^^d\")", new CicodeFunctionDefinition("F", "a\"b", 2, null, "c^d").BuildCommand());
            Assert.Equal("G()", new CicodeFunctionDefinition("G").BuildCommand());
            // Both values are sent through the conversion unchanged, so the offset of 281 from the
            // base value is what must map to CT_ERROR_NO_SERVER.
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_NO_ERROR, CTAPIErrors.Win32ToCtError(0x10000000));
            Assert.Equal(CTAPIErrors.CT_ERROR.CT_ERROR_NO_SERVER, CTAPIErrors.Win32ToCtError(0x10000000 + 281));
        }
    }
}
