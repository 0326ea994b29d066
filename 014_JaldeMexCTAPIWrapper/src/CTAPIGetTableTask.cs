using Torleren.Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// This task retrieves a table from Torleren.
    /// </summary>
    public class CTAPIGetTableTask : CTAPITask
    {
        /// <summary>
        /// Find handle from the first-row lookup; it stays IntPtr.Zero when opening fails.
        /// </summary>
        private IntPtr TableHandle { get; set; }
        /// <summary>
        /// Handle of the current row's object. It is replaced on every row advance and used for
        /// reading columns.
        /// </summary>
        private int ObjectHandle { get; set; }
        private string[] FieldsName { get; set; }
        private string TableName { get; set; }
        private string Filter { get; set; }
        private string Cluster { get; set; }
        /// <summary>
        /// Starts empty, then gets one Record per row read, with columns in the same order as
        /// FieldsName.
        /// </summary>
        public List<Record> Table { get; private set; }

        // This value may have to be different.
        private int MaxFieldWidth = 256;

        /// <summary>
        /// Store all the things you need for this task. 
        /// </summary>
        /// <param name="backgroundWorker">The background thread that will be doing the work.</param>
        /// <param name="queue">The Queue that will manage this task.</param>
        /// <param name="tableName">The name of the table to retrieve.</param>
        /// <param name="filter">The filter used when getting the table. Allows you to filter the contents of the table.</param>
        /// <param name="cluster">The cluster that you want to use when geting the table. Both sides on the cluster should have the same tables.</param>
        /// <param name="Fields">List of fields that will be in the table.</param>
        /// <param name="method">Torleren instructions that state what the task will do.</param>
        public CTAPIGetTableTask(CTAPIBackgroundWorker backgroundWorker, ITaskQueue queue, string tableName, string filter, string cluster, string[] Fields, TaskMethod method)
            : base(backgroundWorker, queue, method)
        {
            // The array is kept by reference and must not be null, because its Length is read when
            // the table is filled.
            this.FieldsName = Fields;
            this.TableName = tableName;
            this.Filter = filter;
            this.Cluster = cluster;
            this.Table = new List<Record>();
        }

        /// <summary>
        /// Fill the table with information retrieved from Torleren. This method gets the fields specified by FieldsName. 
        /// Some fields required by Torleren to do the full open will be retirved too.
        /// </summary>
        /// <param name="ctapiInstance">The ctapi instance other objects are using.</param>
        public void FillUpTable(IntPtr ctapiInstance)
        {
            // Nothing is added and no close is attempted when the open fails; Result and Error
            // already hold the failure.
            if (TableOpen(ctapiInstance))
            {
                // The first row is already current after the open, so the loop body runs once
                // before the first FindNext.
                bool rowToRetrieve = true;
                int count = FieldsName.Length;

                // Go through all the rows.
                for (; rowToRetrieve; rowToRetrieve = FindNext())
                {
                    List<string> columns = new List<string>();
                    // create the buffer for this row.
                    StringBuilder tempBuffer = new StringBuilder(MaxFieldWidth);
                    // Go through all the columns that have been requested.
                    for (int i = 0; i < count; i++)
                    {
                        if (GetColumn(FieldsName[i], tempBuffer))
                        {
                            // If the result was good, add the retrieved data to the Columns list.
                            columns.Add(tempBuffer.ToString());
                        }
                        else
                        {
                            // If the result was bad, return. Someone else will decide what to do.
                            TableClose();
                            // Rows read so far stay in Table, so a failure leaves a partial result
                            // with Result false.
                            return;
                        }
                    }
                    // Add the Record to the Table.
                    Table.Add(new Record(columns));
                }
                // Reached on the normal end of rows or on a failed advance; in the second case
                // Result is already false, so any close error is not reported.
                TableClose();
            }
        }

        /// <summary>
        /// Open the table.
        /// </summary>
        /// <param name="ctapiInstance">The instance of CTAPI that is being used.</param>
        /// <returns>If the table was sucessfuly opened.</returns>
        private bool TableOpen(IntPtr ctapiInstance)
        {
            int objectHandle = 0;
            // Passing 0 as the last argument requests no special find options. The out handle is
            // the first row's object.
            TableHandle = CTAPI.ctFindFirstEx(ctapiInstance, TableName, Filter, Cluster, ref objectHandle, 0);
            ObjectHandle = objectHandle;
            // A zero handle is the only failure signal, so the error is read straight after the
            // call, before any other native call can overwrite it.
            if (TableHandle == IntPtr.Zero)
            {
                // Handle the error
                Result = false;
                Error = Marshal.GetLastWin32Error();
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Close the table.
        /// </summary>
        private void TableClose()
        {
            // If the operation was not canceled...
            if (this.Error != (int)CTAPIErrors.CT_ERROR.CT_ERROR_CANCELED)
            {
                // A zero return from the close signals failure.
                int returnValue = CTAPI.ctFindClose(TableHandle);
                // Only report a closing error if nothing failed before.
                if (Result)
                {
                    // The close error is recorded only when nothing failed earlier, so the first
                    // failure is the one kept in Error.
                    if (returnValue == 0)
                    {
                        this.Result = false;
                        this.Error = Marshal.GetLastWin32Error();
                    }
                }
            }
        }

        /// <summary>
        /// Get one column from the current row.
        /// </summary>
        /// <param name="fieldName">The field required.</param>
        /// <param name="retrievedProperty">String to be filled with the data ready to be used.</param>
        /// <returns>If the function ran sucessfuly.</returns>
        private bool GetColumn(string fieldName, StringBuilder retrievedProperty)
        {
            // The field is requested as text through a buffer of MaxFieldWidth; a nonzero return
            // means success.
            this.Result = CTAPI.ctGetProperty(ObjectHandle, fieldName, retrievedProperty, MaxFieldWidth, IntPtr.Zero, CTAPI.DataType.DBTYPE_STR) != 0;
            if (this.Result)
            {
                return true;
            }
            else
            {
                this.Error = Marshal.GetLastWin32Error();
                return false;
            }
        }

        /// <summary>
        /// Go to next row.
        /// </summary>
        /// <returns>True if the function succeeds.</returns>
        private bool FindNext()
        {
            int objectHandle = 0;
            // Every advance overwrites Result, so a failure in an earlier row is not carried
            // forward by this method.
            this.Result = CTAPI.ctFindNext(TableHandle, ref objectHandle) != 0;
            ObjectHandle = objectHandle;

            if (!this.Result)
            {
                // Store the error flag.
                this.Error = Marshal.GetLastWin32Error();
                // End of the table is not a real error.
                if (CTAPIErrors.Win32ToCtError(this.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_OBJECT_NOT_FOUND)
                {
                    this.Error = 0;
                    this.Result = true;
                }
                // Returns false on both the end of rows and a real failure; the caller tells them
                // apart only by Result.
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Convert the cicode result into an integer.
        /// </summary>
        /// <param name="res">Result as a string.</param>
        /// <param name="intResult">Result as an integer.</param>
        /// <returns>True if success.</returns>
        private bool ConvertIntegerCicodeResult(string res, out int intResult)
        {
            intResult = 0;
            try
            {
                // Convert.ToInt32 returns 0 for a null string, so null counts as a successful 0.
                intResult = Convert.ToInt32(res);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            return true;
        }
    }
}
