using Torleren.Platform.PSI;
using Torleren.Platform.Scheduling.Definitions;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace Torleren.Platform.Scheduling.Interfaces
{
    /// <summary>
    /// The scheduler: resources, their states and the commands run on entering and staying in a
    /// state, schedules, special days and their categories. Each operation is a task, not yet
    /// enqueued; a lookup's result is on the task's Prop1 once it has completed.
    /// </summary>
    public interface IScheduler
    {
        event LogMessageEventHandler LogMessageReceived;

        ITask Initialise();

        ITask Deinitialise();

        /// <summary>
        /// Starts keeping the schedules in step with the redundant partner behind
        /// <paramref name="redundantSession"/>, as the primary or as the standby.
        /// </summary>
        ITask StartSynchronisation(IServer server, ISession redundantSession, bool isPrimary);

        ITask StopSynchronisation();

        Task<GetResourceNameData> GetResourceName(int scheduleId);

        string[] GetConfigScheduleFieldNames();

        string[] GetRuntimeScheduleFieldNames();

        Task<GetScheduleData> GetSchedules(ScheduleEntryType type, bool ignoreDeleted, string resourceName, Timestamp start, Timestamp end);

        string[] GetCategoryFieldNames();

        Task<GetCategoryData> GetCategories(bool ignoreDeleted);

        string[] GetSpecialDayFieldNames();

        Task<GetSpecialDayData> GetSpecialDays(bool ignoreDeleted);

        ITask AddResource(string name, string description, string defaultState);

        ITask DeleteResource(string name);

        ITask ModifyResource(string name, string description, string defaultState);

        ITask AddState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode);

        /// <summary>
        /// Sets the command run when a scheduled command is cancelled.
        /// </summary>
        void SetCicodeCancelFunction(IScheduleCommand cancelCommand);

        ITask DeleteState(string resource, string state, int drMode);

        ITask ModifyState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode);

        Task<GetSchedulingFileDiskTimeData> GetSchedulingFileDiskTime();
    }
}
