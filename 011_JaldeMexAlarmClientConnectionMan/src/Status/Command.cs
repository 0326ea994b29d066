using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager.Status
{
    /// <summary>
    /// This class provides helper methods for the CommandStatus enum
    /// </summary>
    public static class Command
    {
        /// <summary>The status of a command the released session can no longer send.</summary>
        public const CommandStatus SourceArchConnFailure = CommandStatus.ConnectionError;

        /// <summary>
        /// Will use the CommandStatus enum statuses to determine the overall status
        /// </summary>
        /// <param name="statuses">The statuses to combine.</param>
        /// <returns>The overall status.</returns>
        public static CommandStatus GetOverallStatus(IEnumerable<CommandStatus> statuses)
        {
            // The sequence is enumerated several times, so a lazy sequence with side effects is
            // evaluated again each time.
            int count = statuses.Count();
            
            //incase collection is empty, ignored status
            if (count == 0) return CommandStatus.Ignored;
            
            // The checks run in order: all pending, then any pending, any began, all completed,
            // any failed, all ignored, and otherwise completed.
            int pending = statuses.Where(status => status == CommandStatus.Pending).Count();

            //if all pending return pending
            if (pending == count) return CommandStatus.Pending;

            //some are pending while others are not, so the command has begun
            if (pending > 0) return CommandStatus.Began;

            // Any Began wins over Failed, so one failure plus one still running reports Began.
            if (statuses.Where(status => status == CommandStatus.Began).Count() > 0) return CommandStatus.Began;
            if (statuses.Where(status => status == CommandStatus.Completed).Count() == count) return CommandStatus.Completed;
            // Failed is checked only once nothing is pending or began and not everything
            // completed; for example, Completed plus Failed gives Failed.
            if (statuses.Where(status => status == CommandStatus.Failed).Count() > 0) return CommandStatus.Failed;
            // Only an all-Ignored set reports Ignored; Ignored mixed with Completed falls through
            // to Completed.
            if (statuses.Where(status => status == CommandStatus.Ignored).Count() == count) return CommandStatus.Ignored;

            //remaining mix of completed and ignored
            return CommandStatus.Completed;
        }
    }
}
