namespace Torleren.Platform.Tasks
{
    using System;

    /// <summary>
    /// The work of a task; it runs on the task's queue.
    /// </summary>
    public delegate void TaskMethod(Task task);

    public delegate void TaskMethod<T>(Task<T> task);

    public delegate void TaskMethod<T1, T2>(Task<T1, T2> task);

    /// <summary>
    /// A callback that runs on the queue it was registered with.
    /// </summary>
    public delegate void TaskCallbackMethod<T>(T args);

    public interface IRegisterTaskCallback<T>
    {
        void Register(ITaskQueue queue, TaskCallbackMethod<T> callback);

        void Unregister(TaskCallbackMethod<T> callback);
    }

    /// <summary>
    /// A serial queue: its tasks run one at a time, in the order they were enqueued.
    /// </summary>
    public interface ITaskQueue
    {
        int ID { get; }

        string Name { get; }

        string Type { get; }

        void Enqueue(ITask task);
    }

    public interface ITaskManager : IDisposable
    {
        ITaskQueue CreateQueue(string name);
    }

    public interface ITask
    {
        /// <summary>The queue the task runs on; a task not yet enqueued may be moved to another.</summary>
        ITaskQueue TaskQueue { get; set; }

        /// <summary>While true, the task completes only when <see cref="Complete"/> is called.</summary>
        bool CompleteManually { get; set; }

        bool IsExecuted { get; }

        bool IsCompleted { get; }

        bool IsCanceled { get; }

        /// <summary>What the task's method threw, if anything.</summary>
        Exception Exception { get; set; }

        IRegisterTaskCallback<ITask> Completed { get; }

        void Enqueue();

        void EnqueueAndWait();

        /// <summary>Runs the task on the calling thread; the queue calls it.</summary>
        void Execute();

        void Complete();

        void Cancel();
    }

    public interface ITask<T> : ITask
    {
        T Prop1 { get; set; }
    }

    public interface ITask<T1, T2> : ITask<T1>
    {
        T2 Prop2 { get; set; }
    }
}
