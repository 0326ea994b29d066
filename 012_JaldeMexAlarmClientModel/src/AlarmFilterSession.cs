namespace JaldeMex.Alarm.Client.Model
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Client.Model.Interfaces;

    /// <summary>
    /// This Event is raised after a successful parse is complete.
    /// </summary>
    internal class ParseSucceededEventArgs : IRowFilterCommitArgs
    {
        /// <summary>
        /// Gets the Sender for this event.
        /// </summary>
        public IRowFilterSession Sender { get; private set; }

        /// <summary>
        /// Gets the user filter.
        /// </summary>
        public string UserFilter { get; private set; }

        /// <summary>
        /// Gets the parsed filter, this is the filter that will be used to
        /// execute queries.
        /// </summary>
        public string ParsedFilter { get; private set;  }

        /// <summary>
        /// Initializes a new instance of the ParseSucceededEventArgs class.
        /// </summary>
        /// <param name="sender">The builder which is the cause of this event.</param>
        /// <param name="userFilter">The user filter that was input into the parse.</param>
        /// <param name="parsedFilter">The filter stipulated on a parse.</param>
        public ParseSucceededEventArgs(IRowFilterSession sender, string userFilter, string parsedFilter)
        {
            this.Sender = sender;
            this.UserFilter = userFilter;
            this.ParsedFilter = parsedFilter;
        }
    }

    /// <summary>
    /// This class represents a RowFilterBuilder that can be used by
    /// Alarm control or Control panel UI to package up a RowFilter to
    /// be passed into the AlarmClient Connection.
    /// </summary>
    internal class AlarmFilterSession : IRowFilterSession, IDisposable, IRowFilterBuilder, IRowFilterBrowser
    {
        /// <summary>
        /// Backing store for the branded row filter text.
        /// </summary>
        private StringBuilder _rowFilterBuffer = new StringBuilder();

        /// <summary>
        /// Task Queue to run our task off of.
        /// </summary>
        private ITaskQueue _taskQueue;

        /// <summary>
        /// Interface to target for final CommitFilter command.
        /// </summary>
        private IRowFilterBuilderTarget _rowFilterBuilderTarget;

        /// <summary>
        /// Browse Filter List to store all the filters that we want to browse through.
        /// </summary>
        private IList<string> _browseFilterList;

        /// <summary>
        /// Indexes in terms of index for browse list.
        /// </summary>
        private int _indexString;

        /// <summary>
        /// Initializes a new instance of the AlarmFilterSession class.
        /// </summary>
        /// <param name="taskQueue">Task Queue to use for our parsing task.</param>
        /// <param name="rowFilterBuilderTarget">RowFilter Builder Target.</param>
        /// <param name="currentFiltersAsString">Filters that we want to use.</param>
        /// <param name="maxLength">Maximum possible length to break down the strings to.</param>
        public AlarmFilterSession(ITaskQueue taskQueue, IRowFilterBuilderTarget rowFilterBuilderTarget, string currentFiltersAsString, int maxLength)
        {
            this._taskQueue = taskQueue;
            this._rowFilterBuilderTarget = rowFilterBuilderTarget;
            this.MaxFilterLength = maxLength;
            if (!string.IsNullOrEmpty(currentFiltersAsString))
            {
                this._rowFilterBuffer = new StringBuilder(currentFiltersAsString);
            }

            // BuildData runs here even when no text was given, so the browse list is never null
            // after construction.
            this.ResetBrowse();
        }

        /// <summary>
        /// Initializes a new instance of the AlarmFilterSession class.
        /// </summary>
        /// <param name="taskQueue">Task Queue to use for our parsing task.</param>
        /// <param name="rowFilterBuilderTarget">RowFilter Builder Target.</param>
        /// <param name="currentFiltersAsString">Filters that we want to use.</param>
        public AlarmFilterSession(ITaskQueue taskQueue, IRowFilterBuilderTarget rowFilterBuilderTarget, string currentFiltersAsString)
            : this(taskQueue, rowFilterBuilderTarget, currentFiltersAsString, 0)
        {
        }

        /// <summary>
        /// Gets the IRowFilterBrowser.
        /// </summary>
        public IRowFilterBrowser Browser
        {
            get { return this; }
        }

        /// <summary>
        /// Gets the IRowFilterBuilder.
        /// </summary>
        public IRowFilterBuilder Builder
        {
            get { return this; }
        }

        /// <summary>
        /// Sets the first partial row filter. This function is used to iteratively
        /// construct a complete record filter without having to fit the entire filter
        /// string into the UI textbox control.
        /// </summary>
        /// <param name="firstFilterPart">First portion of the filter to be included.</param>
        public void SetPartialFilter(string firstFilterPart)
        {
            // The buffer is cleared before ResetBrowse rebuilds the list, so an empty text leaves
            // an empty list. AddPartialFilter then rebuilds it from the new text if it is not empty.
            this._rowFilterBuffer.Clear();
            this.ResetBrowse();
            this.AddPartialFilter(firstFilterPart);
        }

        /// <summary>
        /// Adds more filter elements to the complete filter and breaks down the parsed list of filters.
        /// </summary>
        /// <param name="newFilterPart">The row filter to add to the complete filter.</param>
        public void AddPartialFilter(string newFilterPart)
        {
            // Null or empty text leaves the buffer and the browse list as they are.
            if (!string.IsNullOrEmpty(newFilterPart))
            {
                this._rowFilterBuffer.Append(newFilterPart);
                this.BuildData();
            }
        }

        /// <summary>
        /// This method parses the filter input. The resulting parsed filter contains
        /// the syntax required to be presented to the Sql query engine.
        /// </summary>
        /// <param name="args">Command arguments for the task.</param>
        /// <returns>A task instance representing the operation.</returns>
        public ITask<ICommitFilterArgs> CommitFilter(ICommitFilterArgs args)
        {
            if (args == null)
            {
                // A default args object is used so the task always has somewhere to store the
                // parse result.
                args = new SimpleCommitFilterArgs();
            }

            // The parse runs later on the task queue, not on the caller's thread, and reads
            // whatever the buffer holds at that time.
            return new IterativeTask<ICommitFilterArgs>(
                args,
                this._taskQueue,
                task => this.CommitFilter(task));
        }

        /// <summary>
        /// Gets what the maximum length of a filter can be.
        /// </summary>
        public int MaxFilterLength { get; private set; }

        /// <summary>
        /// Gets a value indicating whether there are more elements in the browse filter list.
        /// </summary>
        public bool HasMore
        {
            get
            {
                if (this._browseFilterList == null)
                {
                    return false;
                }

                // The index goes from -1 up to Count, and Count means the end has been reached.
                return this._indexString < this._browseFilterList.Count;
            }
        }

        /// <summary>
        /// Gets the first row filter.
        /// </summary>
        public string FirstRowFilter
        {
            get
            {
                // -1 sits before the first entry, so NextRowFilter moves to index 0.
                this._indexString = -1;
                return this.NextRowFilter;
            }
        }

        /// <summary>
        /// Gets the next element based on the current index of the string.
        /// </summary>
        public string NextRowFilter
        {
            get
            {
                if (this._browseFilterList != null)
                {
                    //// Check if we have not exceeded our element in the list.
                    if (this._browseFilterList.Count > this._indexString + 1)
                    {
                        // The index is moved before the read, so it always points at the entry
                        // just returned.
                        this._indexString++;
                        return this._browseFilterList[this._indexString];
                    }
                    else
                    {
                        //// since there isn't any left, set the index to the full length of the list.
                        this._indexString = this._browseFilterList.Count;
                    }
                }

                // An empty string means there is no entry in that direction; the index is left at
                // Count or -1.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the previous element based on the current index of the string.
        /// </summary>
        public string PrevRowFilter
        {
            get
            {
                if (this._browseFilterList != null)
                {
                    if (this._browseFilterList.Count < this._indexString)
                    {
                        // An index past the end is clamped to Count, so the next step back lands
                        // on the last entry.
                        this._indexString = this._browseFilterList.Count;
                    }

                    //// check if we can decrement our elemnt.
                    if (this._indexString > 0)
                    {
                        this._indexString--;
                        return this._browseFilterList[this._indexString];
                    }
                    else
                    {
                        //// otherwise set our index to -1 so that we get the first match in the list.
                        this._indexString = -1;
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the last row filter.
        /// </summary>
        public string LastRowFilter
        {
            get
            {
                // Count is one past the last entry, so PrevRowFilter steps back onto it. An empty
                // list returns an empty string.
                this._indexString = this._browseFilterList.Count;   //// Set to length of the list.
                return this.PrevRowFilter;                          //// Since count was last element +1 this will fetch the last row filter.
            }
        }

        /// <summary>
        /// Gets the complete filter as it is currently built by the method calls
        /// to SetPartialFilter and AddPartialFilter methods.
        /// </summary>
        public string CompleteFilter
        {
            get
            {
                // Trimming affects only what this returns; the buffer keeps its spaces for the
                // commit.
                return this._rowFilterBuffer.ToString().Trim();
            }
        }

        #region IDisposable methods.

        /// <summary>
        /// Cleanup method for unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion  // IDisposable methods.

        #region Internal/Protected methods

        /// <summary>
        /// This method parses the filter input. The resulting parsed filter contains
        /// the syntax required to be presented to the Sql query engine.
        /// </summary>
        /// <param name="inputRowFilter">This holds the input RowFilter that will be parsed.</param>
        /// <param name="userFilter">This carries back the parsed filter specified by
        ///     the Operator.  This is mainly used for alarm control UI purposes.</param>
        /// <param name="parsedFilter">This carries back the parsed sql query filter. This is
        ///     the filter that is used in making the database queries.</param>
        /// <returns>Client error result.</returns>
        internal AlarmError ParseRowFilter(StringBuilder inputRowFilter, out string userFilter, out string parsedFilter)
        {
            userFilter = string.Empty;
            parsedFilter = string.Empty;
            AlarmError e = AlarmError.NoError;
            // A null buffer gives NoError with both filters empty.
            if (inputRowFilter != default(StringBuilder))
            {
                userFilter = inputRowFilter.ToString();
                // ParseRowFilters gets the full text with its ';' separators, not the chunked
                // browse entries.
                e = AlarmFilter.ParseRowFilters(inputRowFilter.ToString(), out parsedFilter);
            }
            
            return e;
        }

        #endregion // Internal/Protected methods

        #region Private methods

        /// <summary>
        /// This method divides up certain length of the filter from the position specified by index.
        /// </summary>
        /// <param name="index">Start position.</param>
        /// <param name="filter">The input filter.</param>
        /// <param name="maxlength">the maximum length of the filter that is required.</param>
        /// <param name="substring">The substring that is obtained.</param>
        /// <returns>The index of the last character of the substring.</returns>
        private static int ExtractPartialFilter(int index, string filter, int maxlength, out string substring)
        {
            int ret = -1;
            // When the guard fails, the whole filter comes back unchanged with -1, so the caller
            // treats it as a single final chunk.
            substring = filter;

            if (index > -1 && maxlength > 0 && filter.Length > 0)
            {
                // Using >= means a remainder that exactly fills maxlength is treated as the last
                // chunk and returns -1. For example, index 3, length 3 and "ABCDEF" returns "DEF"
                // and -1, so no empty trailing chunk is made.
                if (index + maxlength >= filter.Length)
                {
                    substring = filter.Substring(index);
                }
                else
                {
                    substring = filter.Substring(index, maxlength);
                    // This is the index of the last character taken, and the caller starts the
                    // next chunk one past it.
                    ret = index + maxlength - 1;
                }
            }

            return ret;
        }

        /// <summary>
        /// Resets the browse.
        /// </summary>
        private void ResetBrowse()
        {
            if (this._browseFilterList == null)
            {
                this._browseFilterList = new List<string>();
            }

            this.BuildData();
            // The index starts at 0, so HasMore is true as soon as at least one entry exists.
            this._indexString = 0;  // Set start index at zero.
        }

        /// <summary>
        /// Builds up the data.
        /// </summary>
        private void BuildData()
        {
            //// So get the complete filter. /////
            string rowFilterString = this._rowFilterBuffer.ToString();

            //// Split it into the string portions ////
            string[] strings = rowFilterString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            //// clear our list and Row Filter Buffer. ////
            this._browseFilterList.Clear();
            // The buffer is rebuilt from the pieces that were kept. Empty and whitespace-only
            // pieces, and so doubled ';', are dropped, but a piece keeps its own inner spaces.
            this._rowFilterBuffer.Clear();

            //// Have to do this to retain the ';' at the end. ////
            bool containsTrailingSemi = false;
            if (rowFilterString.Length > 0)
            {
                // Split with RemoveEmptyEntries loses a trailing ';'. It is recorded here so the
                // rebuilt buffer still ends with one, and text added later by AddPartialFilter
                // starts a new piece.
                containsTrailingSemi = rowFilterString[rowFilterString.Length - 1] == ';';
            }

            List<string> correctedStr = new List<string>();

            //// Split strings based on specified Maximum Length if any.. ////
            foreach (string s in strings)
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    string str = string.Empty;

                    int index = -1;
                    while (true)
                    {
                        // ExtractPartialFilter returns -1 once the rest of the piece fits, so the
                        // loop ends after that chunk; a MaxFilterLength of 0 or less also returns
                        // -1 with the whole piece, giving one entry per piece. For example,
                        // "ABCDEFG" with a length of 3 gives "ABC", "DEF", then "G;".
                        index = ExtractPartialFilter(index + 1, s, this.MaxFilterLength, out str);
                        if (index == -1)
                        {
                            // Only the last chunk of a piece gets the ';' back, so joining the
                            // browse entries in order gives the pieces again with their
                            // separators.
                            this._browseFilterList.Add(str + ';');
                        }
                        else
                        {
                            this._browseFilterList.Add(str);
                        }

                        if (index == -1)
                        {
                            break;
                        }
                    }

                    // The uncut piece goes into the buffer, so the size limit only affects the
                    // browse list and never the committed filter.
                    correctedStr.Add(s);
                }
            }

            //// Build up our buffer with the broken down filter. ////
            this._rowFilterBuffer.Append(string.Join(";", correctedStr));
            if (containsTrailingSemi)
            {
                this._rowFilterBuffer.Append(";");
            }
        }

        /// <summary>
        /// This method parses the filter input. The resulting parsed filter contains
        /// the syntax required to be presented to the Sql query engine.
        /// </summary>
        /// <param name="task">Iterative task instance.</param>
        /// <returns>Enumerator instance that will complete when the operation has.</returns>
        private IEnumerator<ITask> CommitFilter(IterativeTask<ICommitFilterArgs> task)
        {
            string userFilter, parsedFilter;
            // The parse result is stored on the args even on failure. The target below is still
            // called with the text; it parses it again with its area and category filters and
            // keeps its filter when that fails.
            task.Prop1.Result = this.ParseRowFilter(this._rowFilterBuffer, out userFilter, out parsedFilter);
            IRowFilterCommitArgs args = new ParseSucceededEventArgs(this, userFilter, parsedFilter);
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmModel"), LoggingHelper.FormattedMethodName("AlarmFilterSession.CommitFilter"), FormatHelper.Create(" userFilter=\"{0}\" parsedFilter=\"{1}\"", userFilter, parsedFilter));
            if (this._rowFilterBuilderTarget != null)
            {
                ITask<AlarmError> targetCommitTask = this._rowFilterBuilderTarget.CommitRowFilter(args);
                if (targetCommitTask != null)
                {
                    // Yielding the target's task makes this commit finish only after the target
                    // has finished its own commit.
                    yield return targetCommitTask;
                }
            }

            yield break;
        }

        #endregion // Private methods

        /// <summary>
        /// This class carries all the parameters used for filter lookup.
        /// </summary>
        private class SimpleCommitFilterArgs : ICommitFilterArgs
        {
            /// <summary>
            /// Gets or sets the result of the commit filter operation.
            /// </summary>
            public AlarmError Result { get; set; }
        }
    }
}
