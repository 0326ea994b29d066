using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// This class can be base class for 
    /// all server properties based on DA subscription.
    /// The class automaticaly manages subscribe/unsubscribe 
    /// and holds the up to date value in the subscription.
    /// </summary>
    /// <remarks>
    /// THREADING: The class is not thread safe, client must syncrhonize accesses.
    /// </remarks>
    public abstract class SubscribedServerPropertyBase
    {
        /// <summary>
        /// The constructor takes a thread queue, a DA subscription,
        /// and a list of items that the property needs to subscribe.
        /// </summary>
        /// <param name="kernelTaskQueue">Task queue for deffered threading model. </param>
        /// <param name="subscription">Server property subscription. </param>
        /// <param name="items">Server property subscription items. </param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One or more inputs have null reference.
        /// </exception>
        protected SubscribedServerPropertyBase(ITaskQueue kernelTaskQueue,
            IDaSubscription subscription, IEnumerable<string> items)
        {
            // check for error
            if (kernelTaskQueue == null || subscription == null)
            {
                // Items is not checked here; a null items sequence fails in the foreach below.
                throw new ArgumentNullException();
            }

            // The subscription and dictionary must exist before the DataChanged registration and
            // the item registrations below.
            this.TaskQueue = kernelTaskQueue;
            this._subscription = subscription;
            this._properties = new Dictionary<string, object>();

            // 
            // define the opc event handlers
            // ServerProeprty is a task function.
            //
            this._subscription.DataChanged.Register(this.TaskQueue,
                this.HandleDataChangedEvent);

            //
            // register all the items in the Dictionary
            //
            object defaultValue = null;
            foreach (string itemName in items)
            {
                // Only items with a known default are tracked and subscribed. Unknown items are
                // just logged, and GetItemValue later throws ArgumentException for them.
                if (AlarmOpcDataDefinitions.TryGetDefaultValue(itemName, out defaultValue))
                {
                    this.RegisterItem(itemName, defaultValue);
                }
                else
                {
                    string message = "Failed to find the default value for the item: Name="
                        + itemName;

                    if (Logger.ShouldLog(
                            0, TraceEventType.Error, "ConnectionManager"))
                    {
                        Logger.Write(
                            "SubscribedServerPropertyBase",
                            message, 0, TraceEventType.Error,
                            "ConnectionManager");
                    }
                }
            }
        }

        /// <summary>
        /// Gets the task queue that this property is scheduled onto.
        /// </summary>
        protected ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// Gets a specific item value in the Dictionary by the given the item's name.
        /// </summary>
        /// <param name="itemName">
        /// Name of the results item to retrieve the value.
        /// </param>
        /// <returns>object value</returns>
        /// <exception cref="System.ArgumentException"> 
        /// Thrown if the item named in invalid.
        /// </exception>
        protected object GetItemValue(string itemName)
        {
            // Unknown names throw instead of returning null, so callers always get a registered
            // item's value, or its default until data arrives.
            if (!this._properties.ContainsKey(itemName))
            {
                throw new ArgumentException();
            }

            return this._properties[itemName];
        }

        /// <summary>
        /// Register an item.
        /// </summary>
        /// <param name="itemName">Name of the item to register.</param>
        /// <param name="defaultValue">Default values in the Dictionary.</param>
        private void RegisterItem(string itemName, object defaultValue)
        {
            // Duplicate names are ignored, so each item is subscribed at most once.
            if (!this._properties.ContainsKey(itemName))
            {
                this._properties.Add(itemName, defaultValue);
                // The subscribe task is enqueued right away and not awaited; the default value
                // stays in place until the first DataChanged event.
                this._subscription.Subscribe(itemName).Enqueue();
            }
        }

        /// <summary>
        /// Handle DA data changed event.
        /// </summary>
        /// <param name="args"><see cref="IDataChangedEventArgs">DataChangedEvent</see></param>
        private void HandleDataChangedEvent(IDataChangedEventArgs args)
        {
            // ItemValue.Key is read without a check on ItemValue itself, so ItemValue is taken to
            // be a non-null pair.
            if (args == null || args.ItemValue.Key == null)
            {
                throw new ArgumentNullException();
            }

            // Values for items this property did not register are ignored, because the
            // subscription may be shared.
            if (this._properties.ContainsKey(args.ItemValue.Key))
            {
                // The value is stored uncast; the typed reads in SyncPropertyBase cast it later
                // and throw InvalidCastException if the type does not match.
                this._properties[args.ItemValue.Key] = args.ItemValue.Value;
            }
        }

        #region private data members

        /// <summary>
        /// Data member to hold the DA subscription.
        /// </summary>
        private IDaSubscription _subscription;

        /// <summary>
        /// Data member to hold the DA subscription value.
        /// </summary>
        private Dictionary<string, object> _properties = null;

        #endregion // private data members
    }
}
