/*
 * Holds database results in memory and carries task data between managed code and an unmanaged
 * callback, reporting outcomes mostly as integer DataErrorCodes values. DataObject gives each
 * derived object its own error log, with trace settings copied from a supplied log, plus a handle
 * and INI parameters. DataTableCache builds on it to keep a column header and rows keyed by a long
 * id in ascending order. Partial results move into a cache through MergeData, which adopts or
 * checks the header, replaces the rows and empties the source, while GetFullHeaderInformation
 * fills in column type details from another cache by name. Column and Cell turn values into
 * fixed-width text, and the task buffer classes hold arguments and results whose IsSet methods
 * report whether each was assigned.
 */
using System;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
	/// <summary>
	/// Base for objects that report failures as integer DataErrorCodes values and record them in
	/// their own DataErrorLogAndInfo; derived classes decide what Dispose releases.
	/// </summary>
	public abstract class DataObject : IDisposable
	{
		/// <summary>
		/// Each instance creates its own log, so the last error and trace settings are never shared
		/// between objects, even when the constructor is given another object's log.
		/// </summary>
		protected DataErrorLogAndInfo _lastErrorInfo = new DataErrorLogAndInfo();
		private DataIniParameters _IniParameters = null;
		/// <summary>
		/// Starts at -1 until a caller assigns a handle; nothing here interprets the value.
		/// </summary>
		protected int _handle = -1;

		public abstract void Dispose();

		/// <summary>
		/// Only the trace switch and level of lastErrorInfo are copied, not the instance itself;
		/// with null the fresh log keeps its defaults. iNIParameters is not stored here, and
		/// derived classes such as DataObjectInTask assign IniParameters themselves.
		/// </summary>
		public DataObject(DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo)
		{
			if (lastErrorInfo != null)
			{
				this.LastErrorInfo.TraceOn = lastErrorInfo.TraceOn;
				this.LastErrorInfo.TraceLevel = lastErrorInfo.TraceLevel;
			}
		}
		
		/// <summary>
		/// Both overloads forward to the object's own log, so the returned code is whatever
		/// DataErrorLogAndInfo.SetAndLogError returns; derived classes may override them to add
		/// context.
		/// </summary>
		public virtual int SetAndLogError(DataErrorLogAndInfo errorInfo)
		{
			return _lastErrorInfo.SetAndLogError(errorInfo);
		}

		public virtual int SetAndLogError(string errorArea, string errorContext,
										  int errorContextHandle, string errorDescription,
										  int errorError)
		{
			return _lastErrorInfo.SetAndLogError(errorArea, errorContext,
												 errorContextHandle, errorDescription,
												 errorError);
		}

		public DataIniParameters IniParameters
		{
			get { return _IniParameters; }
			set { _IniParameters = value; }
		}

		/// <summary>
		/// Accepts only values from 0 up to the number of declared DataTraceLevel members minus
		/// one, so an enum with five members accepts 0 to 4. Anything else returns
		/// DataErrorInvalidTraceLevel and leaves tracing untouched. The check assumes the members
		/// are numbered contiguously from 0.
		/// </summary>
		public virtual int TraceOn(DataTraceLevel traceLevel)
		{
			if ((int)traceLevel < 0 || (int)traceLevel >= Enum.GetValues(typeof(DataTraceLevel)).Length)
				return (int)DataErrorCodes.DataErrorInvalidTraceLevel;
			LastErrorInfo.TraceOn = true;
			LastErrorInfo.TraceLevel = traceLevel;
			bool tempBol = LastErrorInfo.TraceOn;
			return (int)DataErrorCodes.DataErrorNone;
		}

		/// <summary>
		/// Only the switch is cleared and the stored level survives, so LastErrorInfo.TraceLevel
		/// still holds it, though GetTraceLevel reports no tracing.
		/// </summary>
		public virtual int TraceOff()
		{
			LastErrorInfo.TraceOn = false;
			return (int)DataErrorCodes.DataErrorNone;
		}

		/// <summary>
		/// While tracing is off this reports eDataTraceNoTracing, whatever level was last stored.
		/// </summary>
		public DataTraceLevel GetTraceLevel()
		{
			if (LastErrorInfo.TraceOn == false)
				return DataTraceLevel.eDataTraceNoTracing;
			return LastErrorInfo.TraceLevel;
		}

		/// <summary>
		/// Read-only: callers can change the log's contents but cannot replace the instance.
		/// </summary>
		public DataErrorLogAndInfo LastErrorInfo
		{
			get { return _lastErrorInfo; }
		}

		public int Handle
		{
			get { return _handle; }
			set { _handle = value; }
		}
	}

	/// <summary>
	/// In-memory table made of a column header plus rows keyed by a long id. SortedDictionary keeps
	/// the keys ascending, which GetMaxRowIDPlus1 relies on. The Cleared flags record whether
	/// header and rows hold data, and MergeData uses them to decide whether to adopt or compare a
	/// header.
	/// </summary>
	public class DataTableCache : DataObject
	{
		public string TableName { get; set; }
		/// <summary>
		/// The definition of the Table columns
		/// </summary>
		public TableHeader Header { get; set; }
		public System.Collections.Generic.SortedDictionary<long, Row> Rows { get; set; }
		public bool ReaderHasRows { get; set; }
		public bool RowsAreCleared { get; set; }
		public bool HeaderIsCleared { get; set; }

		/// <summary>
		/// Passing null as the log gives the cache default trace settings. A new cache counts as
		/// cleared, so the first MergeData adopts the incoming header.
		/// </summary>
		public DataTableCache(string tableName, DataIniParameters iNIParameters)
			: base(iNIParameters, null)
		{
			this.TableName = tableName;
			this.Header = new TableHeader();
			this.Rows = new System.Collections.Generic.SortedDictionary<long, Row>();
			ReaderHasRows = false;
			RowsAreCleared = true;
			HeaderIsCleared = true;
		}

		/// <summary>
		/// clearAll empties header and rows. clearRows keeps the header, so later merges compare
		/// against it. Any other value changes nothing and reports contentChanged false. The result
		/// is always DataErrorNone.
		/// </summary>
		public int Clear(ClearTableCache eClearTableCache, out bool contentChanged)
		{
			ClearTableCache hold = eClearTableCache;
			switch (hold)
			{
				case ClearTableCache.clearAll:
					Rows.Clear();
					Header.Clear();
					RowsAreCleared = true;
					HeaderIsCleared = true;
					contentChanged = true;
					break;
				case ClearTableCache.clearRows:
					Rows.Clear();
					RowsAreCleared = true;
					contentChanged = true;
					break;
				default:
					//nothing
					contentChanged = false;
					break;
			}
			return (int)DataErrorCodes.DataErrorNone;
		}

		/// <summary>
		/// Moves the content of table into this cache: the header is adopted or checked, the rows
		/// are replaced and the source is emptied. Errors are logged but do not stop the merge; the
		/// last code set is returned, otherwise DataErrorNone.
		/// </summary>
		public int MergeData(DataTableCache table)
		{
			int error = (int)(DataErrorCodes.DataErrorNone);

			if (table == null)
				return (int)(DataErrorCodes.DataErrorNullPointer);

			if (table.Rows.Count < 0)
				return (int)DataErrorCodes.DataErrorContextInvalidState;

			// First merge after a clear: the source's Column objects are added by reference, so
			// both headers share them until the source is cleared below.
			if (HeaderIsCleared == true)
			{
				foreach (var iHeader in table.Header.Columns)
				{
					Header.Columns.Add(iHeader);
				}
				HeaderIsCleared = false;
			}
			else
			{
				// Columns are compared pairwise by position using IsSimilar, which checks exact
				// names only. ["Id","Name"] against ["Id","name"] logs
				// DataErrorDiffInfoSameAttJust, and so does a count mismatch, yet the rows are
				// still taken over.
				if (Header.Columns.Count == table.Header.Columns.Count)
				{
					for (int iDx = 0; iDx < Header.Columns.Count; ++iDx)
					{
						TableHeader.Column colExisting = Header.Columns[iDx];
						TableHeader.Column colNew = table.Header.Columns[iDx];
						if (colExisting.IsSimilar(colNew) == false)
						{
							error = (int)DataErrorCodes.DataErrorDiffInfoSameAttJust;
						}
					}
					if (error != (int)DataErrorCodes.DataErrorNone)
					{
						SetAndLogError("MergeData", "", -1, "", error);
					}
				}
				else
				{
					error = (int)DataErrorCodes.DataErrorDiffInfoSameAttJust;
					SetAndLogError("MergeData", "", -1, "", error);
				}
			}

			bool contentChanged = false;
			// Existing rows are dropped first, so the cache ends up holding only the latest merged
			// table's rows rather than an accumulation.
			Clear(ClearTableCache.clearRows, out contentChanged);
			// Row objects are added by reference, not copied; RowsAreCleared becomes false only if
			// at least one row is added.
			foreach (var rowKeyValue in table.Rows)
			{
				if (Rows.ContainsKey(rowKeyValue.Key) == true)
				{
					error = (int)DataErrorCodes.DataErrorNullPointer;
					SetAndLogError("MergeData", "",
								   -1, "Merged record exists in the partial table",
								   error);
				}
				else
				{
					Rows.Add(rowKeyValue.Key, rowKeyValue.Value);
					RowsAreCleared = false;
				}
			}
			ReaderHasRows = table.ReaderHasRows;
			// Clearing the source after its rows and columns were taken empties its collections
			// but not the objects now held here, so callers must not expect table to keep its
			// data.
			table.Clear(ClearTableCache.clearAll, out contentChanged);

			return (error);
		}

		/// <summary>
		/// Releases nothing beyond emptying header and rows; the cache stays usable afterwards.
		/// </summary>
		public override void Dispose()
		{
			bool contentChanged;
			Clear(ClearTableCache.clearAll, out contentChanged);
		}

		/// <summary>
		/// Builds a single-row table one pair at a time. Every call targets row key 0, creates that
		/// row on first use, and appends one string column and one cell, so header column i matches
		/// cell i as long as row 0 is built only through this method. Size, precision and scale
		/// stay -1, and the result is always DataErrorNone.
		/// </summary>
		public int AddPairColumnNameValueAsString(string strColumnName, string strValueAsString)
		{
			int error = (int)DataErrorCodes.DataErrorNone;
			Int64 keyRow = 0;
			if (Rows.ContainsKey(keyRow) == false)
			{
				Row newRow = new Row();
				Rows.Add(keyRow, newRow);
			}
			Row rowCur = Rows[keyRow];
			Header.Columns.Add(new TableHeader.Column(strColumnName, "string", typeof(string), -1, -1, -1));
			rowCur.AddCell(new Row.Cell((object)strValueAsString));
			return error;
		}

		/// <summary>
		/// Checks that the supplied header matches that of the sourceTable and copies the information ofver to this table
		/// </summary>
		/// <param name="sourceTable"> source to copy header data from</param>
		/// <returns></returns>
		public int GetFullHeaderInformation(DataTableCache sourceTable)
		{
			// Walks this header in order. Each column takes size, type name, .NET type, precision
			// and scale from the source column with the same name, compared case-insensitively,
			// and keeps its own name. The first column with no match stops the walk with
			// DataErrorColumnInfo, leaving earlier columns updated and later ones untouched.
			int error = (int)DataErrorCodes.DataErrorNone;
			foreach (TableHeader.Column colDest in Header.Columns)
			{
				string strColFieldName = colDest.ColumnName.Trim();
				bool bleadingBracket = false;
				//Check for [] in field name and remove
				if ((strColFieldName.Length > 0) && (strColFieldName[0] == '['))
				{
					// Only a name wrapped on both sides is unwrapped: "[Order]" becomes "Order"
					// and sets the flag, while "[Order" stays as written and is matched with its
					// bracket.
					string strTrimmedField = strColFieldName.Substring(1);
					if ((strTrimmedField.Length > 0) && (strTrimmedField[strTrimmedField.Length - 1] == ']'))
					{
						strColFieldName = strTrimmedField.Substring(0, strTrimmedField.Length - 1);
						bleadingBracket = true;
					}
				}
				bool bFound = false;
				// The loop does not stop at a hit, so when several source columns match, the last
				// one's details win.
				foreach (TableHeader.Column hdrCol in sourceTable.Header.Columns)
				{
					//if strColFieldName exists as a column in the partial hdr use it's info if not keep 
					if (String.Compare(strColFieldName, hdrCol.ColumnName, true) == 0)
					{
						colDest.ColumnSize = hdrCol.ColumnSize;
						colDest.NETDBTypeName = hdrCol.NETDBTypeName;
						colDest.NETType = hdrCol.NETType;
						colDest.NumericPrecision = hdrCol.NumericPrecision;
						colDest.NumericScale = hdrCol.NumericScale;
						bFound = true;
					}
				}
				//Try adjusting the column name by removing a trailing _
				if (!bFound && !bleadingBracket && strColFieldName.Length > 0 && strColFieldName[strColFieldName.Length - 1] == '_')
				{
					// Retry for unbracketed names ending in an underscore, with one underscore
					// dropped: "Key_" can then match a source column "key". Bracketed names never
					// get this retry.
					strColFieldName = strColFieldName.Substring(0, strColFieldName.Length - 1);
					//if String compare now exists use it's info if not keep 
					foreach (TableHeader.Column hdrCol in sourceTable.Header.Columns)
					{
						//if strColFieldName exists as a column in the partial hdr use it's info if not keep 
						if (String.Compare(strColFieldName, hdrCol.ColumnName, true) == 0)
						{
							colDest.ColumnSize = hdrCol.ColumnSize;
							colDest.NETDBTypeName = hdrCol.NETDBTypeName;
							colDest.NETType = hdrCol.NETType;
							colDest.NumericPrecision = hdrCol.NumericPrecision;
							colDest.NumericScale = hdrCol.NumericScale;
							bFound = true;
						}
					}
				}
				// A column counts as unmatched only after both attempts fail.
				if (!bFound)
				{
					error = (int)DataErrorCodes.DataErrorColumnInfo;
					break;
				}
			}
			return error;
		}

		/// <summary>
		/// Rows iterate in ascending key order, so the last key seen is the largest: keys 3, 7 and
		/// 9 give 10. An empty cache returns -1 rather than 0.
		/// </summary>
		public Int64 GetMaxRowIDPlus1()
		{
			Int64 lastVal = -1;
			if (Rows.Count <= 0)
			{
				return lastVal;
			}
			foreach (var vRowKeyValuePair in Rows)
			{                    
				lastVal = vRowKeyValuePair.Key;
			}
			return lastVal + 1;
		}

		/// <summary>
		/// Logs a summary of a System.Data.DataTable: one line with column and row counts, then one
		/// line per column giving its zero-based number, name, DataType and MaxLength. A null table
		/// is logged and returns DataErrorMissingObject.
		/// </summary>
		public static int TraceRecordset(DataErrorLogAndInfo log, System.Data.DataTable table)
		{
			if (table == null)
			{
				log.LogInfo("Expected DataTable doesn't exist");
				return (int)DataErrorCodes.DataErrorMissingObject;
			}

			int numCols = table.Columns.Count;
			log.LogInfo("Part of a disconnected recordset received with " + numCols +
			            " columns and " + table.Rows.Count + " rows");

			int iColumns = 0;
			foreach (System.Data.DataColumn column in table.Columns)
			{
				log.LogInfo("Column number " + iColumns.ToString() + ": Name=" + column.ColumnName +
							", Type=" + column.DataType.ToString() +
							", MaxLength=" + column.MaxLength.ToString());
				++iColumns;
			}
			return (int)DataErrorCodes.DataErrorNone;
		}

		/// <summary>
		/// Same report for a cache, using each column's NETType and ColumnSize; the summary says
		/// "connected" instead of "disconnected" so the two sources can be told apart in the log.
		/// </summary>
		public static int TraceRecordset(DataErrorLogAndInfo log, DataTableCache table)
		{
			if (table == null)
			{
				log.LogInfo("Expected DataTable doesn't exist");
				return (int)DataErrorCodes.DataErrorMissingObject;
			}

			int numCols = table.Header.Columns.Count;
			log.LogInfo("Part of a connected recordset received with " + numCols +
			            " columns and " + table.Rows.Count + " rows");

			int iColumns = 0;
			foreach (TableHeader.Column column in table.Header.Columns)
			{
				log.LogInfo("Column number " + iColumns.ToString() + ": Name=" + column.ColumnName +
							", Type=" + column.NETType.ToString() +
							", Size=" + column.ColumnSize.ToString());
				++iColumns;
			}
			return (int)DataErrorCodes.DataErrorNone;
		}
		
		/// <summary>
		/// This will make a new DataTableCache that has a specific table name,
		/// and has the same TableHeader information but does NOT hold any Rows.
		/// </summary>
		/// <returns>new DataTableCache with specific table name
		/// and same header as this retains with no rows</returns>
		public DataTableCache CreateCopyOfTableDefinition()
		{
			// Null INI parameters and a null log are passed, so the copy has default trace
			// settings and no IniParameters.
			DataTableCache tempTable = new DataTableCache(TableName, null);
			// The copy constructor clones each Column, so editing the new header leaves this one
			// intact; Type references are shared.
			tempTable.Header = new TableHeader(Header);
			// Marked as not cleared so that a later MergeData into the copy checks the incoming
			// header against this definition instead of appending columns to it.
			tempTable.HeaderIsCleared = false;
			return tempTable;
		}

		/// <summary>
		/// Ordered column list for a table; Error is carried along by the copy constructor but is
		/// not set anywhere in this file.
		/// </summary>
		public class TableHeader
		{
			public int Error { get; set; }
			public System.Collections.Generic.List<Column> Columns { get; set; }

			public TableHeader()
			{
				this.Columns = new System.Collections.Generic.List<Column>();
			}

			/// <summary>
			/// Deep copy: a new Column per entry, so the lists and the Column objects are
			/// independent.
			/// </summary>
			public TableHeader(TableHeader header)
				:this()
			{
				this.Error = header.Error;
				foreach (var column in header.Columns)
				{
					this.Columns.Add(new Column(column));
				}
			}

			public int Clear()
			{
				Columns.Clear();
				return (int)DataErrorCodes.DataErrorNone;
			}

			/// <summary>
			/// Adds a column detail item to the end of the list
			/// </summary>
			/// <param name="column"></param>
			/// <returns>DataErrorNone, DataErrorNullPointer</returns>
			public int AddColumn(Column column)
			{
				// Unlike adding to Columns directly, this rejects null with DataErrorNullPointer.
				if (column == null)
				{
					return (int)DataErrorCodes.DataErrorNullPointer;                    
				}

				Columns.Add(column);
				return (int)DataErrorCodes.DataErrorNone;
			}

			/// <summary>
			/// Describes one column; size, precision and scale default to -1 when not given.
			/// </summary>
			public class Column
			{
				public string ColumnName { get; set; }
				public string NETDBTypeName { get; set; }
				public System.Type NETType { get; set; }
				public int ColumnSize { get; set; }
				public int NumericPrecision { get; set; }
				public int NumericScale { get; set; }

				/// <summary>The text width used when the [SQL] TextColWidth setting cannot be read.</summary>
				public const int TypeCodeTextMaximalLegacyWidth = 0xA6A;

				/// <summary>The timestamp format used when the [SQL] DefaultTimestampFormat setting cannot be read.</summary>
				public const string DefaultTimestampLegacyFormat = "s";

				/// <summary>
				/// Omitted size, precision and scale arguments default to -1.
				/// </summary>
				public Column(string strColumnName, string strNETDBTypeName,
							  System.Type nETType, int nColumnSize = -1, int nNumericPrecision = -1,
							  int nNumericScale = -1)
				{
					this.ColumnName = strColumnName;
					this.NETDBTypeName = strNETDBTypeName;
					this.NETType = nETType;
					this.ColumnSize = nColumnSize;
					this.NumericPrecision = nNumericPrecision;
					this.NumericScale = nNumericScale;
				}

				/// <summary>
				/// Copies every field; NETType is a Type reference and is shared, not cloned.
				/// </summary>
				public Column(Column col)
					:this(col.ColumnName,		col.NETDBTypeName, 
						  col.NETType,			col.ColumnSize,
						  col.NumericPrecision, col.NumericScale)
				{
				}
				

				/// <summary>
				/// Similarity is decided by name alone, with ordinal, case-sensitive equality.
				/// Type, size, precision and scale are ignored, and null never matches.
				/// </summary>
				public bool IsSimilar(Column colNew)
				{
					if (colNew == null)
					{
						return false;
					}
					if (this.ColumnName != colNew.ColumnName)
					{
						return false;
					}
					return true;
				}


				/// <summary>
				/// Picks a display width for a column's .NET type. Types are matched by Type
				/// reference, so typeof(int?) or an enum does not match int and falls through to 1,
				/// as does a null type. Strings and byte arrays take their width from the column
				/// size and the user setting; the other listed types return fixed widths.
				/// </summary>
				public static int GetTypeWidthForLegacyFormatString(System.Type dbObjectType, 
																	int inDatabaseWidth, 
																	int nUserDefinedTextWidth)
				{
					int textWidth = 0;
					if (dbObjectType == null)
					{
						return 1;
					}
					
					if (Object.ReferenceEquals(dbObjectType,typeof(string)))
					{
						// A positive database width above TypeCodeTextMaximalLegacyWidth is
						// replaced by nUserDefinedTextWidth; otherwise it is capped by it. With a
						// user width of 30, a database width of 50 gives 30 and 20 gives 20. A
						// width of 0 or less gives the user width.
						if (inDatabaseWidth > 0)
						{
							if (inDatabaseWidth < 1 || inDatabaseWidth > TypeCodeTextMaximalLegacyWidth)
							{
								textWidth = nUserDefinedTextWidth;
								if (textWidth > nUserDefinedTextWidth)
								{
									return nUserDefinedTextWidth;
								}
								return textWidth;
							}
							textWidth = inDatabaseWidth;
							if (textWidth > nUserDefinedTextWidth)
							{
								return nUserDefinedTextWidth;
							}
							return textWidth;
						}
						textWidth = nUserDefinedTextWidth;
						if (textWidth > nUserDefinedTextWidth)
						{
							return nUserDefinedTextWidth;
						}
						return textWidth;
					}

					if (Object.ReferenceEquals(dbObjectType, typeof(bool)))
						return 6;
					if (Object.ReferenceEquals(dbObjectType, typeof(Byte)))
						return 1;
					if (Object.ReferenceEquals(dbObjectType, typeof(Byte[])))
					{
						// Byte arrays follow the same capping as strings.
						if (inDatabaseWidth > 0)
						{
							if (inDatabaseWidth < 1 || inDatabaseWidth > TypeCodeTextMaximalLegacyWidth)
								return nUserDefinedTextWidth;
							if (inDatabaseWidth > nUserDefinedTextWidth)
								return nUserDefinedTextWidth;
							return inDatabaseWidth;
						}
						return nUserDefinedTextWidth;
					}
					if (Object.ReferenceEquals(dbObjectType, typeof(char)))
						return 1;
					if (Object.ReferenceEquals(dbObjectType, typeof(DateTime)))
						return 0x1A;
					if (Object.ReferenceEquals(dbObjectType, typeof(DateTimeOffset)))
						return 0x1A;
					if (Object.ReferenceEquals(dbObjectType, typeof(decimal)))
						return 0x27;
					if (Object.ReferenceEquals(dbObjectType, typeof(double)))
						return 0x16;
					if (Object.ReferenceEquals(dbObjectType, typeof(float)))
						return 0xD;
					if (Object.ReferenceEquals(dbObjectType, typeof(Guid)))
						return 0x27;
					if (Object.ReferenceEquals(dbObjectType, typeof(Int16)))
						return 6;
					if (Object.ReferenceEquals(dbObjectType, typeof(int)))
						return 0xB;
					if (Object.ReferenceEquals(dbObjectType, typeof(Int64)))
						return 22;
					if (Object.ReferenceEquals(dbObjectType, typeof(object)))
						return 0xC;
					if (Object.ReferenceEquals(dbObjectType, typeof(TimeSpan)))
						return 0x1A;
					if (Object.ReferenceEquals(dbObjectType, typeof(UInt16)))
						return 6;
					if (Object.ReferenceEquals(dbObjectType, typeof(UInt32)))
						return 0xB;
					if (Object.ReferenceEquals(dbObjectType, typeof(UInt64)))
						return 0x16;
					// Any type not listed above, such as SByte or a nullable type, gets a width of
					// 1.
					return 1;
				}
			}
		}

		/// <summary>
		/// One table row whose cells are kept in column order and found by position only. RowIndex
		/// starts at -1 and Error at 0, and neither is changed here.
		/// </summary>
		public class Row
		{
			public int Error { get; set; }
			public int RowIndex { get; set; }
			public System.Collections.Generic.List<Cell> Cells { get; set; }

			public Row()
			{
				this.Error = 0;
				this.RowIndex = -1;
				this.Cells = new System.Collections.Generic.List<Cell>();
			}

			/// <summary>
			/// Read-only positional access; an index outside Cells throws
			/// ArgumentOutOfRangeException from the list.
			/// </summary>
			public Cell this[int idx]
			{
				get
				{
					return this.Cells[idx];
				}
			}

			/// <summary>
			/// Rejects null with DataErrorNullPointer; otherwise appends the cell, so call order
			/// sets the column position.
			/// </summary>
			public int AddCell(Cell cell)
			{
				if (cell == null)
				{
					return (int)DataErrorCodes.DataErrorNullPointer;
				}
				Cells.Add(cell);
				return (int)DataErrorCodes.DataErrorNone;
			}

			public int Conclude()
			{
				return (int)DataErrorCodes.DataErrorNone;
			}

			/// <summary>
			/// Wraps a single value, which may be null, DBNull or any boxed .NET value.
			/// </summary>
			public class Cell
			{
				public object Value { get; set; }

				public Cell()
				{
					this.Value = null;
				}

				public Cell(object value)
				{
					this.Value = value;
				}

				/// <summary>
				/// Formats this cell's own Value through the static overload.
				/// </summary>
				public int GetStringRepresentation(out bool isNull, out string strValue,
					int textWidth, string timeDateFormat)
				{
					return GetStringRepresentation(this.Value, out isNull, out strValue,
						textWidth, timeDateFormat);
				}

				/// <summary>
				/// Converts a value to text no longer than textWidth. null and DBNull both set
				/// isNull and give an empty string, but null returns DataErrorNull while DBNull
				/// returns DataErrorNone, so callers can tell an absent value from a database null.
				/// Listed types use ToString(), which follows the current culture; byte arrays and
				/// unlisted types give an empty string with isNull false.
				/// </summary>
				public static int GetStringRepresentation(object dbObject, out bool isNull, out string strValue,
					int textWidth, string timeDateFormat)
				{
					int error = (int)DataErrorCodes.DataErrorNone;
					string temp = "";
					//The c# types we expect back int textType:
					//1   string                       = NVarChar, VarChar,
					//2   bool                         = Bit
					//3   byte                         = Byte, Binary
                    //4   byte[]
					//5   Char                         = NChar, Char
					//6   DateTime                     = DateTime, Date, SmallDateTime, Time
					//7   DateTimeOffset               = DateTimeOffset
					//8   Decimal                      = Decimal
					//9   double                       = Double
					//10  float                        = Float,
					//11  Guid                         = UniqueIdentifier
					//12  Int16                        = Short
					//13  Int32                        = Int, Integer
					//14  Int64                        = BigInt
					//15  None
					//16  Object
					//17  SByte
					//18  TimeSpan
					//19  UInt16                       = Long IDENTITY
					//20  UInt32
					//21  UInt64
					//22  .NET DBNull for Null Values

					//Null and DBNull
					if (dbObject == null)
					{
						isNull = true;
						strValue = temp;
						error = (int)DataErrorCodes.DataErrorNull;
						return error;
					}
					
					if (dbObject is System.DBNull)
					{
						isNull = true;
						strValue = temp;
						error = (int)DataErrorCodes.DataErrorNone;
						return error;
					}
					
					isNull = false;
					
					if (dbObject is string)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is bool)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is byte)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is byte[])
					{
						temp = "";
						//NOTE: Could write a line for byte array.
					}
					else if (dbObject is char)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is System.DateTime)
					{
						// The culture-default text is set first so that it stays in place if the
						// format fails.
						temp = dbObject.ToString();
						if (!string.IsNullOrWhiteSpace(timeDateFormat))
						{
							// An invalid format string throws FormatException. It is caught, the
							// default text is kept and DataErrorString is returned, with strValue
							// still set.
							try
							{
								temp = ((DateTime) dbObject).ToString(timeDateFormat);
							}
							catch
							{
								error = (int) DataErrorCodes.DataErrorString;
							}
						}
					}
					else if (dbObject is System.DateTimeOffset)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is decimal)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is double)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is float)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is System.Guid)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is Int16)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is int)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is Int64)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is System.TimeSpan)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is UInt16)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is UInt32)
					{
						temp = dbObject.ToString();
					}
					else if (dbObject is UInt64)
					{
						temp = dbObject.ToString();
					}
					else
					{
						temp = "";
					}

					// Truncates without padding: "Hello World" with width 5 becomes "Hello", and
					// shorter text is returned unchanged.
					if (temp.Length > textWidth)
					{
						temp = temp.Substring(0, textWidth);
					}
					strValue = temp;
					return error;
				}
			}
		}
	}
	
	/// <summary>
	/// Per-call state passed to and from the unmanaged callback: a context buffer value, function
	/// name, trace settings, error codes, an exception and an optional start time. ContextHandle
	/// and TraceLevel start at -1, the strings empty and the start time unset.
	/// </summary>
	public abstract class DataTaskBufferBase
	{
		private long _pContextBuffer;

		public DataUnManagedCallbackHandler UnManagedHandler { get; set; }

		private string _functionName = "";
		private string _traceString = "";
		private int _contextHandle = -1;
		/// <summary>
		/// Public, so it can be written directly as well as through StartTime; both paths use the
		/// same storage.
		/// </summary>
		public Nullable<DateTime> _startTime = null;
		private bool _returnNotBlockingCall;
		private int _proxyError;
		private int _returnError;
		private DataException _exception;
		public int _traceLevel = -1;

		public DataTaskBufferBase(Int64 pContextBuffer)
		{
			_pContextBuffer = pContextBuffer;
		}

		public long ContextBuffer
		{
			get { return _pContextBuffer; }
			set { _pContextBuffer = value; }
		}

		public string FunctionName
		{
			get { return _functionName; }
			set { _functionName = value; }
		}

		public string TraceString
		{
			get { return _traceString; }
			set { _traceString = value; }
		}

		public int ContextHandle
		{
			get { return _contextHandle; }
			set { _contextHandle = value; }
		}
		
		public bool ReturnNotBlockingCall
		{
			get { return _returnNotBlockingCall; }
			set { _returnNotBlockingCall = value; }
		}

		public int ProxyError
		{
			get { return _proxyError; }
			set { _proxyError = value; }
		}

		public int ReturnError
		{
			get { return _returnError; }
			set { _returnError = value; }
		}

		/// <summary>
		/// Invokes the assigned delegate with this buffer and returns its code; with no delegate it
		/// does nothing and returns DataErrorNone.
		/// </summary>
		public virtual int ExecuteUnManagedHandler()
		{
			int retVal = (int)DataErrorCodes.DataErrorNone;
			if (UnManagedHandler != null)
			{
				retVal = UnManagedHandler(this);
			}
			return retVal;
		}

		public DataException Exception
		{
			get { return _exception; }
			set { _exception = value; }
		}

		/// <summary>
		/// Needed because StartTime reads back as default(DateTime) when unset, which cannot be
		/// told apart from an assigned DateTime.MinValue.
		/// </summary>
		public bool IsSetStartTime()
		{
			return _startTime.HasValue;
		}

		public DateTime StartTime
		{
			get
			{
				if (_startTime.HasValue)
				{
					return _startTime.Value;
				}
				return new DateTime();
			}
			set { _startTime = value; }
		}

		public int TraceLevel
		{
			get { return _traceLevel; }
			set { _traceLevel = value; }
		}
	}

	/// <summary>
	/// Adds call arguments and results. Each value sits in a nullable or reference field so that
	/// its IsSet method reports whether it was assigned, while the getter returns a fallback when
	/// it was not.
	/// </summary>
	public class DataTaskBuffer : DataTaskBufferBase
	{
		public DataParameter TaskDataParameter { get; set; }

        public System.Collections.Generic.List<DataParameter> DataParameters { get; set; }

		private Nullable<bool> _returnIsNull = null;
		private string _returnGeneralString = null;
		private Nullable<int> _returnRowCount = null;
		private Nullable<int> _returnGeneralHandle = null;
		private string _inStrArg1	= null;
		private Nullable<int> _inIntArg1	= null;
		private object _inObjArg1 = null;

		public DataTaskBuffer(Int64 pContextBuffer)
		:base(pContextBuffer)
		{
			// DataParameters starts null, not empty, so callers must check it before enumerating.
			DataParameters = null;
		}

		public bool ReturnIsNullIsSet()
		{
			return _returnIsNull.HasValue;
		}

		/// <summary>
		/// Unset reads as true, so an unassigned result looks null, and ReturnIsNullIsSet tells the
		/// two cases apart. Once a bool is stored, this property cannot unset it again.
		/// </summary>
		public bool ReturnIsNull
		{
			get
			{
				if (_returnIsNull.HasValue)
				{
					return _returnIsNull.Value;
				}
				return true;
			}
			set { _returnIsNull = value; }
		}

		public bool ReturnGeneralStringIsSet()
		{
			return !(_returnGeneralString == null);
		}

		/// <summary>
		/// Unset reads as "", and assigning null marks it unset again.
		/// </summary>
		public string ReturnGeneralString
		{
			get
			{
				if (_returnGeneralString != null)
				{
					return _returnGeneralString;
				}
				return "";
			}
			set { _returnGeneralString = value; }
		}

		public bool ReturnGeneralHandleIsSet()
		{
			return _returnGeneralHandle.HasValue;
		}

		/// <summary>
		/// Unset reads as -1, the same no-handle value used for Handle and ContextHandle.
		/// </summary>
		public int ReturnGeneralHandle
		{
			get
			{
				if (_returnGeneralHandle.HasValue)
				{
					return _returnGeneralHandle.Value;
				}
				return -1;
			}
			set { _returnGeneralHandle = value; }
		}

		public bool ReturnRowCountIsSet()
		{
			return _returnRowCount.HasValue;
		}

		/// <summary>
		/// Unset reads as 0, so a call that reported zero rows looks the same unless
		/// ReturnRowCountIsSet is checked.
		/// </summary>
		public int ReturnRowCount
		{
			get
			{
				if (_returnRowCount.HasValue)
				{
					return _returnRowCount.Value;
				}
				return 0;
			}
			set { _returnRowCount = value; }
		}

		public bool IsSetInStrArg1()
		{
			return !(_inStrArg1 == null);
		}

		/// <summary>
		/// Returns null when unset, which is exactly what IsSetInStrArg1 tests.
		/// </summary>
		public string InStrArg1
		{
			get { return _inStrArg1; }
			set { _inStrArg1 = value; }
		}
		public bool IsSetInIntArg1()
		{
			return _inIntArg1.HasValue;
		}

		/// <summary>
		/// Unset reads as 0.
		/// </summary>
		public int InIntArg1
		{
			get
			{
				if (_inIntArg1.HasValue)
				{
					return _inIntArg1.Value;
				}
				return 0;
			}
			set { _inIntArg1 = value; }
		}

		public bool IsSetInObjArg1()
		{
			return !(_inObjArg1 == null);
		}

		public object InObjArg1
		{
			get { return _inObjArg1; }
			set { _inObjArg1 = value; }
		}
		
		/// <summary>
		/// Device fields start as "", -1, false or null and have no IsSet methods, so those
		/// starting values are the only sign that nothing was assigned.
		/// </summary>
		private string _deviceTable = "";
		private int _deviceFmt = -1;
		private bool _deviceFetchData = false;
		private DataRecordsetConnected _deviceRecordset = null;
		private string _deviceFieldName = "";
		private string _deviceFieldValue = "";
		private string _deviceQuery = "";
		private DataTableCache _deviceAppendTable = null;
		
		public string DeviceTable
		{
			get { return _deviceTable; }
			set { _deviceTable = value; }
		}

		public int DeviceFmt
		{
			get { return _deviceFmt; }
			set { _deviceFmt = value; }
		}

		public bool DeviceFetchData
		{
			get { return _deviceFetchData; }
			set { _deviceFetchData = value; }
		}

		public DataRecordsetConnected DeviceRecordset
		{
			get { return _deviceRecordset; }
			set { _deviceRecordset = value; }
		}

		public string DeviceFieldName
		{
			get { return _deviceFieldName; }
			set { _deviceFieldName = value; }
		}

		public string DeviceFieldValue
		{
			get { return _deviceFieldValue; }
			set { _deviceFieldValue = value; }
		}

		public string DeviceQuery
		{
			get { return _deviceQuery; }
			set { _deviceQuery = value; }
		}

		public DataTableCache DeviceAppendTable
		{
			get { return _deviceAppendTable; }
			set { _deviceAppendTable = value; }
		}

	    /// <summary>
	    /// Two-dimensional string table; null means nothing was returned.
	    /// </summary>
	    private string[,] _returnedFormatData = null;

		public bool IsSetReturnedFormatData()
		{
			return !(_returnedFormatData == null);
		}

		public string[,] ReturnedFormatData
		{
			get { return _returnedFormatData; }
			set { _returnedFormatData = value; }
		}
		
	    /// <summary>
	    /// Holds the zero value of ClearTableCache until assigned. Its type matches the argument of
	    /// DataTableCache.Clear, where values other than clearAll and clearRows change nothing.
	    /// </summary>
	    private ClearTableCache _returnedCleanProxyCache;
		public ClearTableCache ReturnedCleanProxyCache
		{
			get { return _returnedCleanProxyCache; }
			set { _returnedCleanProxyCache = value; }
		}
	}
	
	/// <summary>
	/// Results sent back from the callback: statement text, a table name and either form of
	/// recordset, each with an IsSet test.
	/// </summary>
	public class DataTaskBufferCallback
    {
		private string _lastStatement = null;
		private string _legacySelect = null;
		private string _devTableName = "";
		private System.Data.DataTable _disconnectedRecordsetTable = null;
		private DataTableCache _connectedRecordsetTable = null;

		public DataTaskBufferCallback()
		{
		}
		
		public bool IsSetLastStatement()
		{
			return !(_lastStatement == null);
		}
		public string LastStatement
		{
			get { return _lastStatement; }
			set { _lastStatement = value; }
		}

		public bool IsSetLegacySelect()
		{
			return !(_legacySelect == null);
		}

		public string LegacySelect
		{
			get { return _legacySelect; }
			set { _legacySelect = value; }
		}

		/// <summary>
		/// The other IsSet methods test for null, but this one treats the empty string as unset.
		/// </summary>
		public bool IsSetDevTableName()
		{
			return DevTableName != "";
		}

		public string DevTableName
		{
			get { return _devTableName; }
			set { _devTableName = value; }
		}

		public System.Data.DataTable DisconnectedRecordsetTable
		{
			get { return _disconnectedRecordsetTable; }
			set { _disconnectedRecordsetTable = value; }
		}
		
		public bool IsSetDisconnectedRecordsetTable()
		{
			return !(_disconnectedRecordsetTable == null);
		}

		public DataTableCache ConnectedRecordsetTable
		{
			get { return _connectedRecordsetTable; }
			set { _connectedRecordsetTable = value; }
		}

		public bool IsSetConnectedRecordsetTable()
		{
			return !(_connectedRecordsetTable == null);
		}
	}
	
	/// <summary>
	/// Data object bound to a task queue that holds its own INI parameters object.
	/// </summary>
	public abstract class DataObjectInTask : DataObject
	{
		/// <summary>
		/// Derived classes must supply this; it takes one INI parameter and returns an error code.
		/// </summary>
		protected abstract int OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter);
		
		public DataObjectInTask(DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo,
			ITaskQueue dataTaskQueue)
			: base(iNIParameters, lastErrorInfo)
		{
			// Runs after the base constructor, so IniParameters is still null throughout base
			// construction. A new object receives the copy, so the caller's instance is not the
			// one stored.
			IniParameters = new DataIniParameters();
			int error = IniParameters.Copy(iNIParameters);
			// A failed copy is logged but does not stop construction, and the object keeps
			// whatever Copy produced.
			if (error != (int)DataErrorCodes.DataErrorNone)
			{
				SetAndLogError(
					"DataObjectInTask", "INI Parameters", -1,
					"",
					error);
			}
			DataTaskQueue = dataTaskQueue;
		}

		/// <summary>
		/// Only derived classes can replace the queue after construction.
		/// </summary>
		public ITaskQueue DataTaskQueue { get; protected set; }
    }
}
