/*
 * Drives the data layer against a live database through the Database helper, which gives each test
 * a connection, a table with id, name and level columns that starts empty, and Call, Exec and
 * Scalar shortcuts. Calls made through Call report their outcome in ReturnError and
 * ReturnRowCount, with 0 meaning success, while manager and recordset methods return their code
 * directly and pass values out through ref parameters. Later steps in a test depend on state left
 * by earlier ones, such as bound parameters, the recordset cursor, an open transaction or the
 * device's position, so statements within a test can't be reordered freely. The last test checks
 * handle allocation alone.
 */
namespace Tests.PlatformData
{
    using System.Linq;
    using Torleren.Platform.Data;
    using Xunit;

    public class DataManagerTests
    {
        [Fact]
        public void AConnectionOpensAndABadOneGivesTheDatabaseError()
        {
            using (var db = new Database())
            {
                Assert.True(db.Connection.IsConnected());
            }

            // The password in the connection string is swapped so the log-on fails, and the test
            // opens the connection itself through Call so the failing result can be inspected.
            using (var db = new Database(false, Database.ConnectionString.Replace("Pwd=torleren", "Pwd=wrong")))
            {
                var open = db.Call("SQLConnect", b => db.Connection.Open(b));
                Assert.Equal((int)DataErrorCode.eDataErrorDBError, open.ReturnError);
                // The formatted message starts with the error code and the connection's handle,
                // and the database's own text follows it, as the next check shows, so both
                // wordings reach the caller.
                Assert.StartsWith("SQL Error (4 - Database error) on Handle (" + db.Connection.Handle + ").", db.Connection.LastErrorInfo.FormErrorMessage());
                Assert.Contains("password authentication failed", db.Connection.LastErrorInfo.FormErrorMessage());
                // A failed Open leaves the connection reported as not connected.
                Assert.False(db.Connection.IsConnected());
            }
        }

        [Fact]
        public void ParametersReachTheStatementAndScalarReadsTheValue()
        {
            using (var db = new Database())
            {
                // Each setter binds one named value, and the scalar check below shows the three
                // placeholders filled as id 1, name Pump1 and level 2.5.
                db.Call("SQLParamsSetAsInt", b => db.Connection.ParameterSetAsInt(b, "id", 1));
                db.Call("SQLParamsSetAsString", b => db.Connection.ParameterSetAsString(b, "name", "Pump1", (short)DataParameterType.eDataNVarChar));
                db.Call("SQLParamsSetAsReal", b => db.Connection.ParameterSetAsReal(b, "level", 2.5));
                var insert = db.Exec("INSERT INTO " + db.Table + " VALUES (?, ?, ?)");
                Assert.Equal(0, insert.ReturnError);
                Assert.Equal(1, insert.ReturnRowCount);
                // The SQL concatenates name and level, so one string checks both bound values at
                // once: 'Pump1' || ' ' || 2.5 gives "Pump1 2.5".
                Assert.Equal("Pump1 2.5", db.Scalar("SELECT name || ' ' || level FROM " + db.Table + " WHERE id = 1"));
                // The parameters stay for the next statement that takes them, until they are cleared.
                Assert.Equal(1, db.Exec("INSERT INTO " + db.Table + " VALUES (?, ?, ?)").ReturnRowCount);
                // Two matching rows show that the second insert reused the bindings; both rows
                // carry id 1, so nothing in the table refuses the repeat.
                Assert.Equal("2", db.Scalar("SELECT count(*) FROM " + db.Table + " WHERE name = 'Pump1'"));
                db.Call("SQLParamsClearAll", b => db.Connection.ParameterClearAll(b));
                // With the bindings cleared the placeholders have no values, and the database
                // refuses the insert with the generic database error.
                Assert.Equal((int)DataErrorCode.eDataErrorDBError, db.Exec("INSERT INTO " + db.Table + " VALUES (?, ?, ?)").ReturnError);
            }
        }

        [Fact]
        public void ARecordsetGivesItsRowsFieldsAndNulls()
        {
            using (var db = new Database())
            {
                // Row 2 stores NULL in level, so the null check below has a field to find.
                db.Exec("INSERT INTO " + db.Table + " VALUES (1, 'Pump1', 2.5), (2, 'Valve2', NULL)");
                int handle = -1;
                // GetRecordset runs the query and writes the new recordset's handle into handle,
                // where -1 only marks it as unset until then; the manager then turns that handle
                // into a proxy for reading.
                var get = db.Call("SQLGetRecordset", b => db.Connection.GetRecordset(b, "SELECT * FROM " + db.Table + " ORDER BY id", ref handle));
                Assert.Equal(0, get.ReturnError);
                DataRecordsetProxy recordset = db.Manager.GetRecordsetProxy(handle);
                int rows = 0, fields = 0, width = 0, isNull = 0;
                string name = null, value = null;
                recordset.GetRowCount(ref rows);
                recordset.GetNumberOfFields(ref fields);
                // Field indexes count from 0, so index 1 is the name column and id is 0; its width
                // of 20 is checked together with the counts of 2 rows and 3 fields.
                recordset.FieldInfo(1, ref name, ref width);
                Assert.Equal(new[] { 2, 3, 20 }, new[] { rows, fields, width });
                Assert.Equal("name", name);

                // The cursor starts before the first row, so one Next lands on Pump1; the lookup
                // by "NAME" also shows that field names match without regard to case.
                db.Call("SQLNext", b => recordset.Next(b));
                recordset.GetField("NAME", -1, ref value);
                Assert.Equal("Pump1", value);
                db.Call("SQLNext", b => recordset.Next(b));
                recordset.IsNullField("level", -1, ref isNull);
                Assert.Equal((int)DataIIDXIsNull.eDataIIDXYesIsNull, isNull);
                // Previous returns 0 on success and steps from Valve2 back to the first row, whose
                // id then reads as "1".
                Assert.Equal(0, recordset.Previous());
                recordset.GetField("id", -1, ref value);
                Assert.Equal("1", value);
                // An unknown field name is reported through GetField's return value, not by an
                // exception.
                Assert.Equal((int)DataErrorCode.eDataErrorRecordsetFieldNotFound, recordset.GetField("missing", -1, ref value));
            }
        }

        [Fact]
        public void ARolledBackRowIsGoneAndACommittedOneStays()
        {
            using (var db = new Database())
            {
                // The table starts empty, so each count shows exactly what one transaction left
                // behind: 0 after the rollback and 1 after the commit.
                db.Call("SQLBeginTran", b => db.Connection.BeginTransaction(b));
                db.Exec("INSERT INTO " + db.Table + " VALUES (3, 'Tank3', 9.5)");
                Assert.Equal(0, db.Call("SQLRollBack", b => db.Connection.RollBackTransaction(b)).ReturnError);
                Assert.Equal("0", db.Scalar("SELECT count(*) FROM " + db.Table));

                db.Call("SQLBeginTran", b => db.Connection.BeginTransaction(b));
                db.Exec("INSERT INTO " + db.Table + " VALUES (4, 'Tank4', 1.5)");
                Assert.Equal(0, db.Call("SQLCommitTran", b => db.Connection.CommitTransaction(b)).ReturnError);
                Assert.Equal("1", db.Scalar("SELECT count(*) FROM " + db.Table));
            }
        }

        [Fact]
        public void ALongStatementIsBuiltInPartsRunAndDisposed()
        {
            using (var db = new Database())
            {
                int error = 0;
                // QueryCreate returns a handle to a statement kept by the connection, and any
                // failure is written into error.
                int query = db.Connection.QueryCreate(ref error);
                Assert.Equal(0, db.Connection.SetStatement(query, "INSERT INTO " + db.Table));
                // AppendStatement adds to the text already set, so a statement can be assembled
                // from pieces; Info with the select type then reads back the joined text.
                Assert.Equal(0, db.Connection.AppendStatement(query, " VALUES (5, 'Long5', 1.0)"));
                string text = null;
                db.Manager.Info(query, (int)DataInfoType.eDataInfoSelect, ref text);
                Assert.Equal("INSERT INTO " + db.Table + " VALUES (5, 'Long5', 1.0)", text);
                int rows = 0;
                // Setting ContextHandle to the query handle and passing an empty string makes
                // ExecuteNonQuery run the stored statement instead of new text.
                Assert.Equal(0, db.Call("SQLExec", b => { b.ContextHandle = query; return db.Connection.ExecuteNonQuery(b, string.Empty, ref rows); }).ReturnError);
                Assert.Equal("Long5", db.Scalar("SELECT name FROM " + db.Table));
                Assert.Equal(0, db.Manager.QueryDispose(query));
                // After QueryDispose the handle no longer names a statement, so the same call now
                // fails.
                Assert.NotEqual(0, db.Call("SQLExec", b => { b.ContextHandle = query; return db.Connection.ExecuteNonQuery(b, string.Empty, ref rows); }).ReturnError);
            }
        }

        [Fact]
        public void ATableOpenedAsADeviceIsSearchedAppendedQueriedAndZapped()
        {
            string table;
            // The setup connection supplies the table name and the seed rows, and it stays open
            // around the device connection so it can check each device change from outside.
            using (var setup = new Database())
            {
                table = setup.Table;
                setup.Exec("INSERT INTO " + table + " VALUES (1, 'Pump1', 2.5), (2, 'Valve2', NULL)");
                using (var db = new Database(false))
                {
                    var device = db.Connection.DefaultRecordsetProxy;
                    string value = null;
                    // DeviceOpen opens the named table on this connection; found rows are then
                    // read through the connection's default recordset proxy.
                    Assert.Equal(0, db.Call("SQLDeviceOpen", b => db.Connection.DeviceOpen(b, table, -1, true)).ReturnError);
                    // DeviceFind positions the device on the row whose name is Valve2, so GetField
                    // then reads that row's id.
                    Assert.Equal(0, db.Call("SQLDeviceFind", b => db.Connection.DeviceFind(b, "name", -1, "Valve2")).ReturnError);
                    device.GetField("id", -1, ref value);
                    Assert.Equal("2", value);
                    // A search with no match returns kNotFound rather than the database error
                    // code.
                    Assert.Equal((int)kDataErrors.kNotFound, db.Call("SQLDeviceFind", b => db.Connection.DeviceFind(b, "name", -1, "None")).ReturnError);

                    // The cache holds a one-row table whose header lists the column names in the
                    // table's order, each typed as string, and DeviceAppend inserts the row it
                    // holds.
                    var row = new DataTableCache(string.Empty, db.Manager.IniParameters);
                    var cells = new DataTableCache.Row();
                    foreach (var pair in new[] { new[] { "id", "7" }, new[] { "name", "Dev7" }, new[] { "level", "3" } })
                    {
                        row.Header.AddColumn(new DataTableCache.TableHeader.Column(pair[0], null, typeof(string)));
                        cells.AddCell(new DataTableCache.Row.Cell(pair[1]));
                    }

                    // The row is stored under key 0, and the same cache and cell objects are
                    // reused for the second append with only the values changed.
                    row.Rows.Add(0, cells);
                    Assert.Equal(0, db.Call("SQLDeviceAppend", b => db.Connection.DeviceAppend(b, row)).ReturnError);
                    // A null cell is appended as NULL.
                    cells.Cells[0].Value = "8";
                    cells.Cells[1].Value = "Dev8";
                    cells.Cells[2].Value = null;
                    Assert.Equal(0, db.Call("SQLDeviceAppend", b => db.Connection.DeviceAppend(b, row)).ReturnError);
                    // The check runs on the setup connection, so the appended row is already
                    // visible outside the device connection.
                    Assert.Equal("1", setup.Scalar("SELECT count(*) FROM " + table + " WHERE id = 8 AND level IS NULL"));
                    // DeviceQuery runs any statement text on the device connection; here it
                    // updates the row appended with id 7, whose level started as "3".
                    Assert.Equal(0, db.Call("SQLDeviceQuery", b => db.Connection.DeviceQuery(b, "UPDATE " + table + " SET level = 4 WHERE id = 7")).ReturnError);
                    Assert.Equal("4", setup.Scalar("SELECT level FROM " + table + " WHERE name = 'Dev7'"));
                    // DeviceZap removes every row of the opened table, as the count of 0 from the
                    // other connection shows.
                    Assert.Equal(0, db.Call("SQLDeviceZap", b => db.Connection.DeviceZap(b)).ReturnError);
                    Assert.Equal("0", setup.Scalar("SELECT count(*) FROM " + table));
                    // Closing after the zap is expected to return kProxyNeedsInvalidation, not 0,
                    // so a nonzero code here is the passing result.
                    Assert.Equal((int)kDataErrors.kProxyNeedsInvalidation, db.Call("SQLDeviceClose", b => db.Connection.DeviceClose(b)).ReturnError);
                }
            }
        }

        [Fact]
        public void InfoPagesAndTraceDescribeTheConnection()
        {
            using (var db = new Database())
            {
                string value = null;
                // The connect info page gives back the exact connection string the helper used.
                Assert.Equal(0, db.Manager.Info(db.Connection.Handle, (int)DataInfoType.eDataInfoConnect, ref value));
                Assert.Equal(Database.ConnectionString, value);
                db.Manager.Info(db.Connection.Handle, (int)DataInfoType.eDataInfoState, ref value);
                Assert.Equal("Open", value);
                // An info type outside the known set, such as 99, is refused with
                // kInputOutsideLimits, not with the wrong-parameter code used for bad handles.
                Assert.Equal((int)kDataErrors.kInputOutsideLimits, db.Manager.Info(db.Connection.Handle, 99, ref value));

                int row = 0, error = 0;
                string line = null;
                bool found = false;
                // GetConnectionPageLine advances row on each call and returns an empty line after
                // the last one, which ends the loop; each line begins with a connection's handle
                // and a space, so the match looks for this connection's line showing it as Open.
                while (!string.IsNullOrEmpty(line = db.Manager.GetConnectionPageLine(ref row, string.Empty, ref error)))
                    found |= line.StartsWith(db.Connection.Handle + " ") && line.Contains("Open");
                Assert.True(found);

                // Tracing is switched on for one connection handle, with the temporary folder as
                // the place it writes to.
                Assert.Equal(0, db.Manager.TraceOn(System.IO.Path.GetTempPath(), db.Connection.Handle, (int)DataTraceLevel.eDataTraceBasic));
                Assert.Equal((int)DataTraceLevel.eDataTraceBasic, db.Manager.GetTraceLevel(db.Connection.Handle, ref error));
                // pg_sleep takes seconds, so this call lasts at least 0.05 s, while SELECT 1
                // returns almost at once.
                db.Scalar("SELECT pg_sleep(0.05)");
                db.Scalar("SELECT 1");
                // The traced calls are timed: the shortest is the quick one, the longest the slow one.
                Assert.Equal(2, db.Connection.SamplesExecutionTime);
                // Min must be above zero and at least 0.04 below Max: with a 0.05 s sleep against
                // a fast query, 0.01 s of slack is left for timing noise.
                Assert.InRange(db.Connection.MinExecutionTime, double.Epsilon, db.Connection.MaxExecutionTime - 0.04);
                Assert.Equal(0, db.Manager.TraceOff(db.Connection.Handle));
                Assert.Equal((int)DataTraceLevel.eDataTraceNoTracing, db.Manager.GetTraceLevel(db.Connection.Handle, ref error));
                db.Scalar("SELECT 1");
                // The count stays at 2 after TraceOff, so only calls made while tracing is on are
                // timed.
                Assert.Equal(2, db.Connection.SamplesExecutionTime);
            }
        }

        [Fact]
        public void BadHandlesClosedConnectionsAndBadSqlAreRefused()
        {
            using (var db = new Database())
            {
                string value = null;
                // Info rejects both a negative handle and one that was never given out with
                // eDataWrongParameter.
                Assert.Equal((int)DataError.eDataWrongParameter, db.Manager.Info(-1, 0, ref value));
                Assert.Equal((int)DataError.eDataWrongParameter, db.Manager.Info(12345, 0, ref value));
                // DisposeConnection instead reports an unknown handle as eDataWrongHandle, and it
                // refuses to dispose a connection that is still open.
                Assert.Equal((int)DataError.eDataWrongHandle, db.Manager.DisposeConnection(12345));
                Assert.Equal((int)DataError.eDataConnectionStillOpen, db.Manager.DisposeConnection(db.Connection.Handle));

                // The misspelled keyword reaches the database, whose syntax error comes back as
                // the generic database error with the server's text in the message.
                var bad = db.Exec("SELEC nothing");
                Assert.Equal((int)DataErrorCode.eDataErrorDBError, bad.ReturnError);
                Assert.Contains("syntax error", db.Connection.LastErrorInfo.FormErrorMessage());
            }

            using (var db = new Database(false))
            {
                // Without an opened connection the statement fails with some nonzero code; the
                // exact value isn't checked.
                Assert.NotEqual(0, db.Exec("SELECT 1").ReturnError);
            }
        }

        [Fact]
        public void AFreeHandleIsFoundAboveTheLargestOneInUse()
        {
            // Only the keys matter here, so the proxies are null; handles 0, 1 and 2 are taken.
            var used = new System.Collections.Generic.SortedList<int, DataObjectProxy> { { 0, null }, { 1, null }, { 2, null } };
            int lastGiven = 0;
            // With 0 to 2 in use the search returns 3, one above the largest key, and also stores
            // 3 in lastGiven as the handle last handed out.
            Assert.Equal(3, DataManager.GetFreeHandleVer2(used, ref lastGiven));
            Assert.Equal(3, lastGiven);
        }
    }
}
