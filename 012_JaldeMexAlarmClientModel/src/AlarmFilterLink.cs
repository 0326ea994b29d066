/*
 * Links one AlarmFilter to a parent so that the parent's property changes are copied into it, and
 * holds the string helpers the class uses for its cluster, row filter, field and order-by lists.
 * LinkTo first asks the parent, through IsAncestor, whether this filter already sits above it in
 * the chain. It then copies the parent on the parent's queue, applies that snapshot through
 * OnParentFilterModifiedEvent and only then subscribes to the parent's FilterModified event. Each
 * later parent event is masked by the selection stored in _linkedProperties and applied by
 * UpdateProperties, which raises one combined change event at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    public partial class AlarmFilter
    {
        /// <summary>
        ///  return true if ancestor is a parent (in the linking)
        /// </summary>
        private ITask<bool> IsAncestor(AlarmFilter ancestor)
        {
            // A null ancestor yields no task at all rather than a task returning false; LinkTo
            // treats a null task as a failed link.
            if (ancestor == null)
            {
                return null;
            }
            // The walk runs inside a task on this filter's own queue, so this filter's
            // _linkedParent is read only within that task.
            return new IterativeTask<bool>(_taskQueue, task =>
            {
                return IsAncestor( ancestor, task);
            });
        }

        /// <summary>
        /// Walks one step up the link chain: false at a filter with no parent, true when the parent
        /// is the ancestor sought, otherwise the parent's own IsAncestor task is started and
        /// awaited. Example: with C linked to B and B linked to A, C.IsAncestor(A) finds B is not
        /// A, asks B, and B answers true because its parent is A.
        /// </summary>
        private IEnumerator<ITask> IsAncestor(AlarmFilter ancestor, IterativeTask<bool> task)
        {
            if (_linkedParent == null)
            {
               task.Prop1 = false;

            }
            else if (_linkedParent == ancestor)
            {
                task.Prop1 = true;
            }
            else
            {
                TaskCallbackMethod<ITask> completedMethod = null;
                ITask<bool> nextTask = _linkedParent.IsAncestor(ancestor);

                if (nextTask != null)
                {
                    // The parent's task runs on the parent's queue, so its answer is copied into
                    // this task by a completion callback registered on this filter's queue.
                    nextTask.Completed.Register(_taskQueue, completedMethod = delegate(ITask callbackTask)
                    {
                        task.Prop1 = nextTask.Prop1;
                    });
                    // The yielded task is the one this iteration waits on before it finishes.
                    yield return nextTask;
                }
            }
        }

        /// <summary>
        /// Links to a parent filter for synchronising
        /// </summary>    
        private IEnumerator<ITask> LinkTo(AlarmFilter parent, IFilterModifiedEventFlags selection, IterativeTask<bool> task)
        {

            // A null parent unlinks: the private LinkTo with all nulls unregisters from the
            // current parent and clears _linkedParent.
            if (parent == null)
            {
                task.Prop1 = LinkTo(task, null, null, null);
            }
            else
            {
                // Asks the prospective parent whether this filter is already above it in the
                // chain, since linking would then close a loop.
                ITask<bool> isAncestorTask = parent.IsAncestor(this);

                if (isAncestorTask == null)
                {
                    task.Prop1 = false;
                }
                else
                {
                    yield return isAncestorTask;

                    // A loop leaves the current link untouched and reports false.
                    if (isAncestorTask.Prop1)
                    {
                        // error, Finding a circular link as this
                        task.Prop1 = false;
                    }
                    else
                    {
                        // Copy runs on the parent's queue and returns a snapshot of the parent's
                        // properties, built on this filter's queue, so the parent's state is read
                        // inside the parent's own task.
                        ITask<IAlarmFilter> copyTask = parent.Copy(_taskQueue);
                        if (copyTask == null)
                        {
                            task.Prop1 = false;
                        }
                        else
                        {
                            yield return copyTask;

                            // A null copy ends the attempt with false and leaves any existing link
                            // in place; the old link is replaced only in the call below.
                            if (copyTask.Prop1 == null)
                            {
                                task.Prop1 = false;
                            }
                            else
                            {
                                task.Prop1 = LinkTo(task, copyTask.Prop1, parent, selection);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the parent: drops the subscription to the old parent, records the selection for
        /// the new one and applies the copied state before subscribing. A null referencedFilter
        /// only unlinks. The result is always true; failed attempts are reported by the iterator
        /// before this is reached.
        /// </summary>
        private bool LinkTo( ITask task, IAlarmFilter copiedFilter, AlarmFilter referencedFilter, IFilterModifiedEventFlags selection )
        {
            if (_linkedParent != null)
            {
                _linkedParent.FilterModified.Unregister(OnParentFilterModifiedEvent);
            }

            _linkedParent = referencedFilter;

            if (_linkedParent != null)
            {
                // The selection is stored per parent so OnParentFilterModifiedEvent can mask each
                // event by its sender; relinking to the same parent overwrites the earlier
                // selection.
                _linkedProperties[_linkedParent] = selection;
            }

            // update properties of this filter
            if (_linkedParent != null)
            {
                // Args built by SyncCreateArgs from the parent and the copied snapshot go through
                // the same handler used for later events, so the selection entry stored just above
                // must already exist for its lookup by sender.
                OnParentFilterModifiedEvent(FilterModifiedEventArgs.SyncCreateArgs(_linkedParent, copiedFilter, selection));

                // register isnt above the oparent filter modified callback as a deadlock was appearing.
                if (_linkedParent != null)
                {
                    _linkedParent.FilterModified.Register( _taskQueue, OnParentFilterModifiedEvent);
                }
            }

            return true;
        }

        /// <summary>
        /// See ILinkableAlarmFilter interface
        /// </summary>
        private AlarmError UpdateProperties(ITask updateTask, FilterModifiedEventArgs args)
        {
            // Applies each property that args marks as set and that differs from the current
            // value, in a fixed order, and returns Ok or the first error. Type goes first because
            // SetType resets the field list and order keys to the type's defaults, so field names
            // and order keys carried in the same args then overwrite those defaults.
            bool changed = false;

            FilterModifiedEventArgs changedArgs = new FilterModifiedEventArgs(this);

            _errorStatus = AlarmError.Ok;

            // Suppresses the OnChange call each setter makes, so listeners get one combined event
            // from changedArgs at the end instead of one per property; each early return below
            // clears the flag again.
            _filterModifiedEventDisabled = true;

            if (args.IsSet(FilterModifiedEventType.TypeChanged) && (args.Type != this.Type))
            {
                try
                {
                    SetType(updateTask,args.Type);
                    changedArgs.Type = args.Type;
                    changed = true;
                }
                catch (AlarmModelException )
                {
                    // On a failure, changes already applied by earlier steps stay in place and no
                    // change event is raised.
                    Logger.Write("Exception", string.Format("Invalid type provided: {0}", args.Type), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus = AlarmError.InvalidType;
                }
            }

            if (args.IsSet(FilterModifiedEventType.RowFilterChanged) && (args.RowFilters != this.RowFiltersAsString))
            {
                // The new row filters are validated together with the current area and category
                // filters, since ParsedRowFilter is built from all three joined by ';'. Nothing is
                // stored unless the whole combination parses.
                string filter = GetFilterAsString(args.RowFilters, AreaFilterAsString, CategoryFilterAsString);

                string parsedRowFilter;
                _errorStatus = AlarmFilter.ParseRowFilters(filter, out parsedRowFilter);
                if (_errorStatus != AlarmError.Ok)
                {
                    Logger.Write("Exception", string.Format("Invalid filter provided: {0}", args.RowFilters), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus;
                }

                SetParsedRowFilter(updateTask, parsedRowFilter);
                SetRowFiltersAsString(updateTask, args.RowFilters);
                // The event carries the raw value here, as the other steps do.
                changedArgs.RowFilters = args.RowFilters;
                changed = true;
            }

            if (args.IsSet(FilterModifiedEventType.AreaFilterChanged) && (args.AreaFilter != this.AreaFilterAsString))
            {
                // RowFiltersAsString already holds any row filters applied just above, so an args
                // carrying both row and area changes parses the final combination.
                string filter = GetFilterAsString(RowFiltersAsString, args.AreaFilter, CategoryFilterAsString);

                string parsedRowFilter;
                _errorStatus = AlarmFilter.ParseRowFilters(filter, out parsedRowFilter);

                if (_errorStatus != AlarmError.Ok)
                {
                    Logger.Write("Exception", string.Format("Invalid area filter provided: {0}", args.AreaFilter), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus;
                }

                SetParsedRowFilter(updateTask, parsedRowFilter);
                SetAreaFilterAsString(updateTask, args.AreaFilter);
                changedArgs.AreaFilter = args.AreaFilter;
                changed = true;
            }

            if (args.IsSet(FilterModifiedEventType.CategoryFilterChanged) && (args.CategoryFilter != this.CategoryFilterAsString))
            {
                string filter = GetFilterAsString(RowFiltersAsString, AreaFilterAsString, args.CategoryFilter);

                string parsedRowFilter;
                _errorStatus = AlarmFilter.ParseRowFilters(filter, out parsedRowFilter);

                if (_errorStatus != AlarmError.Ok)
                {
                    Logger.Write("Exception", string.Format("Invalid category filter provided: {0}", args.CategoryFilter), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus;
                }

                SetParsedRowFilter(updateTask, parsedRowFilter);
                SetCategoryFilterAsString(updateTask, args.CategoryFilter);
                changedArgs.CategoryFilter = args.CategoryFilter;
                changed = true;
            }

            if (args.IsSet(FilterModifiedEventType.FieldsChanged) && (args.FieldNames != this.FieldNamesAsString))
            {
                try
                {
                    // changedArgs is passed in so the new field names are recorded there instead
                    // of being raised as a separate event.
                    SetFieldNamesAsString(updateTask, args.FieldNames, changedArgs);
                    changed = true;
                }
                catch (AlarmModelException e)
                {
                    Logger.Write("Exception", string.Format("Invalid fields provided: {0}", args.FieldNames), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus = e.AlarmError;
                }
            }

            if (args.IsSet(FilterModifiedEventType.OrderbyChanged) && (args.OrderbyKeys != this.OrderbyKeysAsString))
            {
                try
                {
                    SetOrderbyKeysAsString(updateTask, args.OrderbyKeys);
                    changedArgs.OrderbyKeys = args.OrderbyKeys;
                    changed = true;
                }
                catch (AlarmModelException e)
                {
                    Logger.Write("Exception", string.Format("Invalid order provided: {0}", args.OrderbyKeys), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus = e.AlarmError;
                }
            }

            if (args.IsSet(FilterModifiedEventType.ClusterNamesChanged) && (args.ClusterNames != this.ClusterNamesAsString))
            {
                try
                {
                    SetClusterNamesAsString(updateTask, args.ClusterNames);
                    changedArgs.ClusterNames = args.ClusterNames;
                    changed = true;
                }
                catch (AlarmModelException e)
                {
                    Logger.Write("Exception", string.Format("Invalid clusters provided: {0}", args.ClusterNames), 0, TraceEventType.Information, LoggingCategory);
                    _filterModifiedEventDisabled = false;
                    return _errorStatus = e.AlarmError;
                }
            }

            // Max rows and keys do not set changed, so an args carrying only these updates the
            // filter without raising FilterModified.
            if (args.IsSet(FilterModifiedEventType.MaxRowsChanged) && (args.MaxRows != this.MaxRows))
            {
                SetMaxRows(updateTask, args.MaxRows);
            }

            // Keys are applied whenever the flag is set, with no comparison against the current
            // keys; SetKeys keeps only distinct rows.
            if (args.IsSet(FilterModifiedEventType.KeysChanged))
            {
                SetKeys(updateTask, args.Keys);
            }

            // Events are re-enabled before the single OnChange below, which would otherwise be
            // suppressed as well.
            _filterModifiedEventDisabled = false;

            if (changed)
            {
                OnChange(changedArgs);
            }

            return _errorStatus;
        }
        #region Row Lister helpers

        private void CreateRowFilterSession(ITask<IRowFilterSessionCreateArgs> createSessionTask, ITaskQueue taskQueue, int maxFilterLength)
        {
            // The session gets the given queue rather than this filter's, this filter itself, and
            // the current row filters joined by ';', which is null when there are none.
            createSessionTask.Prop1.RowFilterSession = new AlarmFilterSession(taskQueue, this, AlarmFilter.ListToString(_rowFilterList, ';'), maxFilterLength);
        }
        #endregion

        #region ParsingHelperMethods

        /// <summary>
        /// Replaces the list contents with the trimmed, non-empty entries of delimitedString,
        /// keeping the first spelling of names that differ only in case; a null string clears the
        /// list. When the string equals the list's current joined form nothing changes. Example
        /// with ',': " a, B ,A,,c" gives a, B and c.
        /// </summary>
        internal static void StringToList(string delimitedString, List<string> listOfString, char delimiter)
        {
            if (listOfString == null)
                return;

            if (delimitedString != ListToString(listOfString, delimiter))
            {
                listOfString.Clear();

                if (delimitedString != null)
                {
                    string[] rawList = delimitedString.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                    if (rawList != null)
                    {
                        foreach (string name in rawList)
                        {
                            var trimmedName = name.Trim();

                            if (trimmedName.Length > 0)
                            {
                                if (!listOfString.Exists(s => string.Compare(s, trimmedName, StringComparison.OrdinalIgnoreCase) == 0))
                                {
                                    listOfString.Add(trimmedName);
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Returns null, not an empty string, for an empty list, so the AsString properties read
        /// null when nothing is set and UpdateProperties compares against that.
        /// </summary>
        internal static string ListToString(List<string> listOfString, char delimiter)
        {
            if (listOfString.Count < 1)
                return null;

            return string.Join(delimiter.ToString(), listOfString);
        }

        /// <summary>
        /// Parses order keys written as {FIELD,DIRECTION} groups into pairs of the descriptor's
        /// Name and the direction cast to SortingDirection. Example, with both fields in
        /// _fieldDictionary: "{activetime,1}{TAG}" looks up ACTIVETIME with direction 1 and TAG
        /// with direction 0, since a missing or non-numeric direction becomes 0. An unknown field
        /// throws InvalidFields after the list has been cleared; SetOrderbyKeysAsString then
        /// restores the previous keys.
        /// </summary>
        private void StringToPairList(string formattedString, List<KeyValuePair<string, SortingDirection>> listOfPair)
        {
            if (listOfPair == null)
                return;

            listOfPair.Clear();

            if (formattedString == null)
                return;

            // Splitting on both braces also turns any text outside the braces into a group of its
            // own.
            string[] fieldsraw = formattedString.Split(new char[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries);

            if (fieldsraw != null)
            {
                foreach (string rawColSortCol in fieldsraw)
                {
                    if (!string.IsNullOrWhiteSpace(rawColSortCol))
                    {
                        string[] rawKeysIndex = rawColSortCol.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        if ((rawKeysIndex != null) && (rawKeysIndex.Length > 0) && (!string.IsNullOrWhiteSpace(rawKeysIndex[0])))
                        {
                            IFieldDescriptor field = null;

                            if (_fieldDictionary.TryGetValue(rawKeysIndex[0].Trim().ToUpperInvariant(), out field))
                            {
                                bool validParse = false;
                                int sortIndex = 0;

                                if (rawKeysIndex.Length > 1)
                                {
                                    if (int.TryParse(rawKeysIndex[1], out sortIndex) || string.IsNullOrWhiteSpace(rawKeysIndex[1]))
                                    {
                                        validParse = true;
                                    }
                                }
                                //catches the case if RawKeysIndex.Length <= 1 , or if the second column is not a valid number.
                                if (!validParse)
                                {
                                    sortIndex = 0;
                                    validParse = true;
                                }

                                if (validParse)
                                {
                                    listOfPair.Add(new KeyValuePair<string, SortingDirection>(field.Name, (SortingDirection)sortIndex));
                                }
                            }
                            else
                            {
                                throw new AlarmModelException("OrderByKeysAsString", AlarmError.InvalidFields);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each pair as {Name,int}, the form StringToPairList reads back, or null for an
        /// empty list.
        /// </summary>
        private static string PairListToString(List<KeyValuePair<string, SortingDirection>> listOfPair)
        {
            StringBuilder output = new StringBuilder();
            if (listOfPair.Count < 1)
            {
                return null;
            }

            foreach (KeyValuePair<string, SortingDirection> pair in listOfPair)
            {
                output.AppendFormat("{{{0},{1}}}",pair.Key,(int)pair.Value );
            }


            return output.ToString();
        }

        /// <summary>
        /// Matches field names case-insensitively. A missing field is appended; an existing one
        /// keeps its position and takes the new direction only when overridedirection is set.
        /// Returns whether the list changed.
        /// </summary>
        private bool OrderByKey(string field, SortingDirection sort, bool overridedirection)
        {
            bool addedOrChanged = false;

            int index = _orderbyKeyList.FindIndex(kvp => kvp.Key.ToUpperInvariant() == field.ToUpperInvariant());

            // if not found then add to list
            if (index == -1)
            {
                KeyValuePair<string, SortingDirection> newKeyPair = new KeyValuePair<string, SortingDirection>(field, sort);
                OrderbyKeyList.Add(newKeyPair);
                addedOrChanged = true;
            }
            else if (overridedirection)
            {
                addedOrChanged = (OrderbyKeyList[index].Value != sort);
                if ( addedOrChanged )
                {
                    KeyValuePair<string, SortingDirection> newKeyPair = new KeyValuePair<string, SortingDirection>(field, sort);
                    OrderbyKeyList[index] = newKeyPair;
                }
            }
            return addedOrChanged;
        }

        /// <summary> 
        /// Sets the internal OrderBy Keys to the default order for a given FilterType. If overrideOrder
        /// is set then the default overrides what ever order is currently set in the OrderByKeylist.
        /// </summary>
        private void SetDefaultOrder(bool overrideOrder)
        {
            // If we are overriding the current order then
            // clear it out
            if (overrideOrder)
            {
                // With overrideOrder the list is rebuilt from the type's defaults. Without it,
                // default keys missing from a user-supplied list are appended after the user's
                // keys, whose directions are kept. Example for a type reaching the default branch:
                // user keys {ACTIVE,0} stay first, then ACKNOWLEDGED, the DefaultSortingField key,
                // RECNO and CLUSTER follow.
                _orderbyKeyList.Clear();
            }

            switch (Type)
            {
                case FilterType.ConfigAlarms:
                    // No sequence data for this type
                    OrderByKey("TAG", SortingDirection.Descending, overrideOrder);
                    break;

                case FilterType.Soe:
                    OrderByKey("RECORDTIME", DefaultSortingMode, overrideOrder);
                    OrderByKey("SEQNO", SortingDirection.Ascending, overrideOrder);
                    OrderByKey("CLUSTER", SortingDirection.Descending, overrideOrder);
                    OrderByKey("COMMENTNO", SortingDirection.Descending , overrideOrder);
                    break;

                case FilterType.CurrentAlarms:
                    OrderByKey(DefaultCAESortingField,DefaultCAESortingMode,overrideOrder);
                    break;

                // These types get no default keys, so with overrideOrder their list ends empty.
                case FilterType.ConfigCurrentAlarms:
                case FilterType.Undefined:
                    break;

                default:
                    // Add default for alarms.
                    OrderByKey("ACKNOWLEDGED",SortingDirection.Descending, overrideOrder);
                    OrderByKey("ACTIVE", SortingDirection.Ascending, overrideOrder);
                    OrderByKey(DefaultSortingField,DefaultSortingMode, overrideOrder);
                    OrderByKey("RECNO", SortingDirection.Descending, overrideOrder);
                    OrderByKey("CLUSTER", SortingDirection.Descending, overrideOrder);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Applies a parent event masked by the selection stored for its sender, so only the
        /// properties chosen at link time are copied into this filter.
        /// </summary>
        private void OnParentFilterModifiedEvent(FilterModifiedEventArgs args)
        {
            // create a new set of args which doesn't contain params masked by the filter masked by the
            // current selection
            UpdateProperties(null, args.CreateSelection(_linkedProperties[args.Sender]));

            // Need to unsubscribe to this filter modified event.
            if (args.IsSet(FilterModifiedEventType.Unsubscribe))
            {
                // On unsubscribe the link is dropped after the update, and the parent's args are
                // forwarded to this filter's own FilterUnsubscribed listeners.
                _linkedProperties.Remove(args.Sender);
                LinkTo(null, null, null, null);
                if (_filterUnsubscribed.HasRegisteredCallbacks)
                {
                    _filterUnsubscribed.EnqueueCallbackTasks(args);
                }
            }
        }

        /// <summary>
        /// A null args returns Undefined with no change. The edited filter is parsed together with
        /// the current area and category filters; only when that succeeds are ParsedRowFilter and
        /// the row filter list updated, the latter raising a row filter change event through
        /// UpdateFilters.
        /// </summary>
        private AlarmError CommitRowFilter(ITask task, IRowFilterCommitArgs args)
        {
            if (args == null)
            {
                return AlarmError.Undefined;
            }

            string filterString = GetFilterAsString(args.UserFilter, AreaFilterAsString, CategoryFilterAsString);

            string parsedRowFilter;
            AlarmError retVal = AlarmFilter.ParseRowFilters(filterString, out parsedRowFilter);

            if (retVal == AlarmError.Ok)
            {
                SetParsedRowFilter(task, parsedRowFilter);

                UpdateFilters(args.UserFilter);
            }
            return retVal;
        }

        /// <summary>
        /// Joins the non-empty parts with ';' in row, area, category order. Example: ("A=1", null,
        /// "CATEGORIES={CA1}") gives "A=1;CATEGORIES={CA1}"; all parts empty give an empty string.
        /// </summary>
        private string GetFilterAsString(string rowFilterAsString, string areaFilterAsString, string categoryFilterAsString)
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(rowFilterAsString))
            {
                sb.Append(rowFilterAsString);
            }

            if (!string.IsNullOrEmpty(areaFilterAsString))
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                sb.Append(areaFilterAsString);
            }

            if (!string.IsNullOrEmpty(categoryFilterAsString))
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                sb.Append(categoryFilterAsString);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Receives the change events queued by OnChange and SendUnsubscribe; a linked child
        /// registers OnParentFilterModifiedEvent here.
        /// </summary>
        public IRegisterTaskCallback<FilterModifiedEventArgs> FilterModified
        {
            get 
            {
                return _filterModified;
            }
        }

        /// <summary>
        /// Raised on a child after its parent sends an unsubscribe, once the link has been removed.
        /// </summary>
        public IRegisterTaskCallback<FilterModifiedEventArgs> FilterUnsubscribed
        {
            get
            {
                return _filterUnsubscribed;
            }
        }


    }
}
