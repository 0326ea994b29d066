using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;
using System.Data;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// A Queue based Command message delayer, this reduces the amount of command messages that reach the 
    /// AlarmServerSession for execution by batching commands.
    /// </summary>
    public class DelayedAlarmRowCommandManager : IDelayedCommand, IReleasable
    {
        /// <summary>
        /// A command waiting for execution.  When executing, consecutive commands of the same type
        /// whose filters have keys are merged into one new Alarm filter, which is handed off to the
        /// executing command.
        /// </summary>
        internal class DelayedCommand
        {
            /// <summary>
            /// Filter has a public setter, unlike Command and Type, so a batch can swap in a merged
            /// filter after construction.
            /// </summary>
            public IAlarmFilter Filter { get; set; }
            public IAlarmCommand Command { get; private set; }
            public AlarmCommandType Type { get; private set; }

            /// <summary>
            /// The command type is stored separately from the command, because batching compares
            /// types while the command object has not yet run.
            /// </summary>
            public DelayedCommand(IAlarmFilter filter, AlarmCommandType type, IAlarmCommand command)
            {
                Filter = filter;
                Command = command;
                Type = type;
            }
        }

        /// <summary>
        /// The Queue to dispatch it's commands
        /// </summary>
        private ITaskQueue _taskQueue;

        /// <summary>
        /// Timer task that is used to dispatch commands periodically
        /// </summary>
        private TimerTask _executecommands = null;

        /// <summary>
        /// Commands are only enqueued and dequeued inside tasks on _taskQueue, either a timer tick
        /// or a task body, so all access goes through that one queue.
        /// </summary>
        Queue<DelayedCommand> _commands = new Queue<DelayedCommand>();

        /// <summary>
        /// The model used to back theses commands.
        /// </summary>
        private IAlarmModel _model;

        /// <summary>
        /// Start a new Delayed command execution object
        /// </summary>
        /// <param name="pollTime">The amount of time, in milliseconds, between execution attempts.</param>
        /// <param name="taskqueue">The for which to push these commands attempt to executed them</param>
        /// <param name="model">The backing model object</param>
        public DelayedAlarmRowCommandManager(int pollTime, ITaskQueue taskqueue, IAlarmModel model)
        {
            this._taskQueue = taskqueue;
            this._model = model;
            // Each timer tick drains the whole backlog, so commands that arrive within one poll
            // interval can be merged into fewer server calls.
            _executecommands = new TimerTask(_taskQueue, t =>
            {
                ExecuteAll();
            });
            _executecommands.Start(pollTime);
        }

        /// <summary>
        /// Defaults to a 500 ms poll interval.
        /// </summary>
        public DelayedAlarmRowCommandManager(ITaskQueue taskqueue, IAlarmModel model) : this(500, taskqueue, model) { }

        /// <summary>
        /// Adds the acknowledge command to the queue.
        /// </summary>
        /// <param name="filter">The filter that the commands may get aggreagted into</param>
        /// <param name="command">The parameters of the command to be executed.</param>
        /// <returns>An empty task with the initial CommandStatus value</returns>
        public ITask<CommandStatus> Acknowledge(IAlarmFilter filter, IAlarmCommand command)
        {
            // The command is only enqueued once the returned task runs; if the caller never
            // enqueues the task, the command is never queued.
            return new Task<CommandStatus>(CommandStatus.Begin, this._taskQueue, t =>
            { 
                EnqueueCommand(new DelayedCommand(filter, AlarmCommandType.Ack, command)); 
            });
        }

        /// <summary>
        /// Adds the disable command to the queue.
        /// </summary>
        /// <param name="filter">The filter that the commands may get aggreagted into</param>
        /// <param name="command">The parameters of the command to be executed.</param>
        /// <returns>An empty task with the initial CommandStatus value</returns>
        public ITask<CommandStatus> Disable(IAlarmFilter filter, IAlarmCommand command)
        {
            return new Task<CommandStatus>(CommandStatus.Begin, this._taskQueue, t =>
            {
                EnqueueCommand(new DelayedCommand(filter, AlarmCommandType.Disable, command));
            });
        }

        /// <summary>
        /// Adds the enable command to the queue.
        /// </summary>
        /// <param name="filter">The filter that the commands may get aggreagted into</param>
        /// <param name="command">The parameters of the command to be executed.</param>
        /// <returns>An empty task with the initial CommandStatus value</returns>
        public ITask<CommandStatus> Enable(IAlarmFilter filter, IAlarmCommand command)
        {
            return new Task<CommandStatus>(CommandStatus.Begin, this._taskQueue, t =>
            {
                EnqueueCommand(new DelayedCommand(filter, AlarmCommandType.Enable, command));
            });
        }

        /// <summary>
        /// Executes the remaining commands and release the queue
        /// </summary>
        /// <returns></returns>
        public ITask Release()
        {
            return new Task(_taskQueue, t =>
            { 
                // The timer is stopped before the final drain so that no tick can run ExecuteAll
                // again after release.
                _executecommands.Stop();
                _executecommands.Dispose();

                // Pending commands are still sent on release instead of being dropped.
                ExecuteAll(); 
            });
        }

        /// <summary>
        /// Drains the internal queue and executes all pending commands
        /// </summary>
        private void ExecuteAll()
        {
            while (_commands.Any()) buildAndExecute();
        }

        /// <summary>
        /// Merges a run of same-type commands that all have keys, then issues a single server
        /// command with the combined filter.
        /// </summary>
        private void buildAndExecute()
        {
            DelayedCommand cmd = DequeueCommand();

            if (cmd != null)
            {
                IAlarmFilter filter = cmd.Filter;
                // Null keys mean the filter is not key-based, so the command runs alone and is
                // never merged.
                IEnumerable<DataRow> keys = filter.Keys;

                if (keys != null)
                {
                    // The loop stops at the first command that cannot merge and leaves it at
                    // the head of the queue; commands behind it are not merged in this pass, and
                    // ExecuteAll picks them up in a later pass.
                    while (_commands.Any())
                    {
                        var newcmd = _commands.Peek();
                        if (newcmd.Type != cmd.Type)
                        {
                            break;
                        }

                        if (newcmd.Filter.Keys == null)
                        {
                            break;
                        }

                        DequeueCommand();
                        keys = keys.Concat(newcmd.Filter.Keys);
                    }

                    // A new filter is built only if keys were added. For example, 2 keys plus 3
                    // merged keys give 5 against 2, so a filter of the original type holding all 5
                    // keys is created.
                    if (keys.Count() != filter.Keys.Count())
                    {
                        filter = _model.CreateFilter(filter.Type, keys);
                    }
                }

                ITask task = null;
                // Only Ack, Enable and Disable are dispatched; any other type leaves task null and
                // is dropped without a call to the server.
                switch (cmd.Type)
                {
                    case AlarmCommandType.Ack:
                        task = cmd.Command.Acknowledge(filter);
                        break;

                    case AlarmCommandType.Enable:
                        task = cmd.Command.Enable(filter);
                        break;

                    case AlarmCommandType.Disable:
                        task = cmd.Command.Disable(filter);
                        break;
                }

                if (task != null)
                {
                    // The merged command is scheduled here and not waited on, so its result is not
                    // passed back to the tasks returned by Acknowledge, Enable or Disable.
                    task.Enqueue();
                }
            }
        }

        /// <summary>
        /// Adds a command to the end of the internal queue
        /// </summary>
        /// <param name="nextcommands">The next command to be enqueued.</param>
        private void EnqueueCommand(DelayedCommand nextcommands)
        {
            // The null check means enqueue does nothing if the queue field is ever null.
            if (this._commands != null) this._commands.Enqueue(nextcommands);
        }

        /// <summary>
        /// Takes the next command from the internal queue
        /// </summary>
        /// <returns>Returns the next DelayedCommand or a null if the queue is empty or destroyed.</returns>
        private DelayedCommand DequeueCommand()
        {
            DelayedCommand cmd = null;
            // Any() is checked before Dequeue because Queue.Dequeue throws when the queue is
            // empty.
            if (this._commands != null && this._commands.Any()) cmd = this._commands.Dequeue();
            return cmd;
        }
    }
}
