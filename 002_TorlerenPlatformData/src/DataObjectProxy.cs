/*
 * Provides the shared base for data proxies that run work as queued tasks and report back when it
 * finishes. EnqueueTask stamps a start time on the task buffer, registers a completion callback on
 * the DataManager's kernel queue, and enqueues the task. When the task completes, the callback
 * turns any exception or return code into an error and calls OnTaskCompleted. OnTaskCompleted
 * folds the elapsed time into running statistics, then runs the pre-actions, the buffer's
 * unmanaged handler and the post-actions in that order. Every error is recorded both in this
 * object's error info and in DataManager.
 */
using System;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    public abstract class DataObjectProxy: DataObject
    {

        #region Fields
        /// <summary>
        /// Kept for derived proxies and exposed read-only through ConnectionQueue. EnqueueTask does
        /// not use it; it registers callbacks on the manager's KernelTaskQueue instead.
        /// </summary>
        protected ITaskQueue              _connectionQueue;
        /// <summary>
        /// Running timing statistics in seconds, updated only by ProcessTimeSpan. Minimum, maximum,
        /// total and count can also be overwritten through their public setters.
        /// </summary>
        private   double                  _maxExecutionTime;
        private   double                  _minExecutionTime;
        private   double                  _totalExecutionTime;
        private   int                     _samplesExecutionTime;
        private   double                  _avgExecutionTime;
        #endregion Fields
        #region Properties
        public ITaskQueue                 ConnectionQueue
        {
            get
            {
                return _connectionQueue;
            }
        }

        public double MaxExecutionTime
        {
            get
            {
                return _maxExecutionTime;
            }
			set
			{
				_maxExecutionTime = value;
			}
        }

        public double MinExecutionTime
        {
            get
            {
                return _minExecutionTime;
            }
			set
			{
				_minExecutionTime = value;
			}
        }

        public double TotalExecutionTime
        {
            get
            {
                return _totalExecutionTime;
            }
			set
			{
				_totalExecutionTime = value;
			}
        }

        public int SamplesExecutionTime
        {
            get
            {
                return _samplesExecutionTime;
            }
			set
			{
				_samplesExecutionTime = value;
			}
        }

        /// <summary>
        /// There is no setter; the average changes only when ProcessTimeSpan records a sample.
        /// </summary>
        public double AvgExecutionTime
        {
            get
            {
                return _avgExecutionTime;
            }
        }
        #endregion Properties

        #region Methods
        public abstract int   Info(int Type, ref string strOutValue);

        public abstract int   Close(DataTaskBuffer contextBuff);

        public abstract int   Shutdown();

        public abstract int   OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter );

        public DataObjectProxy(ITaskQueue connectionQueue, DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo):
            base(iNIParameters, lastErrorInfo)
        {
            // The queue is stored as given; a null queue is not checked here.
            _connectionQueue = connectionQueue;

            this.IniParameters  = iNIParameters;

            // A null INI set is logged with code 1 and context handle -1, but construction still
            // completes.
            if (this.IniParameters == null)
                this.SetAndLogError("DataObjectProxy", "INI Parameters", -1, "null initialization", 1);
        }

        public override int SetAndLogError(DataErrorLogAndInfo errorInfo)
        {
            // The base result is overwritten, so callers receive DataManager's return code. The
            // error is still recorded in both places.
            int nError = base.SetAndLogError(errorInfo);
            nError     =DataManager.SetError(errorInfo);
            return nError;
        }

        public override int SetAndLogError(string errorArea, string errorContext, int errorContextHandle, string errorDescription, int errorError)
        {
            int nError = base.SetAndLogError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
            nError     =DataManager.SetError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
                  return nError;
        }

        public int SetError(DataErrorLogAndInfo errorInfo)
        {
            // This overload goes straight to _lastErrorInfo.SetError rather than the base
            // SetAndLogError. DataManager is updated as well, and its result is returned.
            int nError = _lastErrorInfo.SetError(errorInfo);
            nError     =DataManager.SetError(errorInfo);
            return nError;
        }

        public int SetError(string errorArea, string errorContext, int errorContextHandle, string errorDescription, int errorError)
        {
            int nError =_lastErrorInfo.SetError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
            nError     =DataManager.SetError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
            return nError;
        }

        /***
         * Process a timespan and calculate min max, avg, total and number of samples.
         */
        private int ProcessTimeSpan(string functionName, string contextHandle,  System.TimeSpan ts )
        {
            // A negative span, for example from a clock change between start and finish, is
            // counted by its absolute value.
            double currentTimeSpan = ts.TotalSeconds;

            if (currentTimeSpan < 0)
                currentTimeSpan = -currentTimeSpan;

            if (this.MaxExecutionTime < currentTimeSpan)
                this.MaxExecutionTime = currentTimeSpan;

            // The first sample always sets the minimum, even though the field starts at 0. For
            // durations of 1.0 s then 3.0 s, min is 1, max is 3, total is 4, count is 2 and
            // average is 2.
            if (this._samplesExecutionTime == 0 || this.MinExecutionTime > currentTimeSpan)
                this.MinExecutionTime = currentTimeSpan;

            try
            {
                this._totalExecutionTime += currentTimeSpan;
               this._samplesExecutionTime++;

                if (this._samplesExecutionTime > 0)
                    this._avgExecutionTime = this._totalExecutionTime/this._samplesExecutionTime;
                else
                    this._avgExecutionTime = 0;
            }
            catch (System.OverflowException)
            {
                this._totalExecutionTime = 0;
                this._samplesExecutionTime = 0;
                this._avgExecutionTime = 0;
            }
            // The timing line is logged for every sample, and its log result becomes the return
            // value.
            return _lastErrorInfo.LogInfo(string.Format("SQL Execution time for Function {0} with the handle {1} was finished in {2}", functionName, contextHandle.ToString(), ts.ToString()));
        }

        /***
         *       CiCode Callback for the specified task. Futher derived classes may want to execute their
         *       own actions
         */

        protected virtual int ExecuteCiCodeCallbackPreActions(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int error)
        {
            // A nonzero return here becomes OnTaskCompleted's result unless a later step also
            // returns nonzero.
            return 0;
        }

        protected virtual int  ExecuteCiCodeCallbackPostActions(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int error)
        {
            return 0;
        }


        private int  OnTaskCompleted(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int nError)
        {
            int ret = 0;
            int retTmp = 0;

            // Timing is skipped when TraceLevel is -1, matching EnqueueTask, which sets StartTime
            // only when TraceLevel is not -1.
            if ((contextBuffer.TraceLevel != -1 ) && (contextBuffer.IsSetStartTime() == true ))
            {
                System.TimeSpan timeElapsed = (System.DateTime.Now) - contextBuffer.StartTime;
                this.ProcessTimeSpan(contextBuffer.FunctionName, contextBuffer.ContextHandle.ToString(), timeElapsed);
            }

            // All three steps always run. The last nonzero code wins: pre 2, handler 0, post 5
            // gives 5, while pre 2, handler 0, post 0 gives 2.
            retTmp = this.ExecuteCiCodeCallbackPreActions(contextBuffer,   callbackInfo, nError);
            if (retTmp != 0)
                ret = retTmp;

            retTmp = contextBuffer.ExecuteUnManagedHandler();
            if (retTmp != 0)
                ret = retTmp;

            retTmp = this.ExecuteCiCodeCallbackPostActions(contextBuffer, callbackInfo, nError);
            if (retTmp != 0)
                ret = retTmp;

            return ret;
        }

        protected int EnqueueTask(DataTaskBuffer contextBuff, Task<DataTaskBuffer, DataTaskBufferCallback> task)
        {
            // With no manager instance there is no kernel queue to receive the completion
            // callback, so the task is not enqueued and 1 is returned.
            DataManager mgr = DataManager.Instance();

            if (mgr == null)
            {
                int mgrVoidError = 1;
                this.SetAndLogError("CreateAndEnqueueTask", "", this.Handle, "No manager", mgrVoidError);
                return mgrVoidError;
            }

            if (task == null)
            {
                int objNullError = 2;
                this.SetAndLogError("CreateAndEnqueueTask", "", this.Handle, "Task is null", objNullError);
                return objNullError;
            }

            // The start time is recorded only when tracing is on. OnTaskCompleted measures from it
            // when the task completes.
            if (contextBuff.TraceLevel != -1)
                contextBuff.StartTime =  System.DateTime.Now;

            // The context buffer travels with the task as Prop1, and the callback reads the result
            // from there.
            task.Prop1 = contextBuff;

            // The delegate is declared before it is assigned so that its body can refer to itself
            // when it unregisters.
            TaskCallbackMethod<ITask> callback = null;
            callback = delegate(ITask completedTask) 
            {
                Task<DataTaskBuffer, DataTaskBufferCallback> currentCompletedTask = (Task<DataTaskBuffer, DataTaskBufferCallback>)completedTask;
                int tmpError = 0;

                //Test for exception
                if (currentCompletedTask.Prop1.Exception != null)
                {
                    // An exception stored on the buffer supplies both the error code and the full
                    // error info, which is recorded through SetError.
                    DataException exc = (DataException)currentCompletedTask.Prop1.Exception;
                    if (exc != null)
                    {
                        tmpError = exc.Error;
                        this.SetError(exc.ErrorInfo);
                    }
                    else
                    {
                        tmpError = 1;
                        this.SetAndLogError("CreateAndEnqueueTask", "", this.Handle, currentCompletedTask.Exception.Message, tmpError);
                    }
                }

                if (currentCompletedTask.Prop1 != null)
                {
                    // A ReturnError is used only when no exception already produced an error code.
                    // Its description is looked up from the code.
                    if ((tmpError == 0) && (currentCompletedTask.Prop1.ReturnError != 0))
                    {
                        tmpError = currentCompletedTask.Prop1.ReturnError;
                        this.SetError("CreateAndEnqueueTask", "", this.Handle, DataErrorLogAndInfo.GetErrorDescription(tmpError), tmpError);
                    }

                    this.OnTaskCompleted(currentCompletedTask.Prop1, currentCompletedTask.Prop2, tmpError);
                }
                else
                {
                    tmpError = 1;
                    this.SetAndLogError("CreateAndEnqueueTask", "", this.Handle, "No property in asynchronous buffer", tmpError);
                }

                // The callback removes itself after one run, so a reused task does not report the
                // same completion twice.
                currentCompletedTask.Completed.Unregister((TaskCallbackMethod<ITask>)callback);
            };

            // Registering before Enqueue ensures the callback is in place before the task can
            // complete. The callback runs on the manager's kernel queue, not on the caller's
            // thread.
            task.Completed.Register(mgr.KernelTaskQueue, callback);
            task.Enqueue();
            // A 0 return means only that the task was queued; errors from running it arrive later
            // through the callback.
            return 0;
        }
        #endregion Methods
    }
}
