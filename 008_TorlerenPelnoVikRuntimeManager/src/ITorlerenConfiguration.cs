/*
 * Declares read-only settings for a runtime manager: access flags, paths, project identity,
 * restart timing and retry count, plus command-line arguments, process details and a project
 * timestamp, with methods to detect configuration or project changes and reset from new arguments.
 */
using System;
using System.Collections.Generic;

namespace Torleren.PelnoVik.RuntimeManager
{
    public interface ITorlerenConfiguration
    {
        // data members (readonly)
        string INIPath { get; }
        bool AccessShutdown { get; }
        bool AccessKernel { get; }                
        bool AccessCancel { get; }
        bool Hidden { get; }
        string ProjectPath { get; }
        string BinPath { get; }
        bool ExitAfterShutdown { get; }
        bool Compiled { get; }
        string ProjectName { get; }
        bool MultiProcess { get; }
        TimeSpan AutoRestartTrigger { get; }
        int NotRespondingRetries { get; }

        // data members
        string[] CommandLineArgs { get; }        
        /// <summary>
        /// Exposed as a mutable List, so any caller can add or remove entries.
        /// </summary>
        List<TorlerenProcessDetails> ProcessDetails { get; }        
        string ProjectTimestamp { get; }

        // methods
        bool HasConfigurationChanged();
        bool HasProjectChanged();
        void ResetConfiguration(string[] cmdLineArgs);
    }
}
