using Torleren.Platform.Tasks;
using System.Text;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// A task that can execute a Cicode function.
    /// </summary>
    public class CTAPICicodeTask : CTAPITask
    {
        /// <summary>
        /// Holds one Cicode function to run through the background worker and queue.
        /// </summary>
        public CTAPICicodeTask(CTAPIBackgroundWorker backgroundWorker, ITaskQueue queue, CicodeFunctionDefinition cicodeFunction, TaskMethod method)
            : base(backgroundWorker, queue, method)
        {
            this.CicodeFunction = cicodeFunction;
        }

        /// <summary>
        /// Buffer for the function's text result; it is not created here and stays null until
        /// assigned.
        /// </summary>
        public StringBuilder ResultString { get; set; }

        /// <summary>
        /// The contents of this task.
        /// </summary>
        public CicodeFunctionDefinition CicodeFunction { get; private set; }
    }
}
