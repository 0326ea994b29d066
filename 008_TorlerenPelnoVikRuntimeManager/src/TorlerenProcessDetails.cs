namespace Torleren.PelnoVik.RuntimeManager
{
  using System;
  using System.Collections.Generic;

    #region TorlerenProcessDetails Class

    /// <summary>
    /// Provides details of Torleren process.
    /// </summary>
    public class TorlerenProcessDetails
    {
        private string cpus;

        /// <summary>
        /// Zero means the process has not been started by the Runtime Manager.
        /// </summary>
        private int processId;                     // Win32 ID of the process if started from Runtime Manager.  Zero if not started.

        private TorlerenProcessType type;
        private List<TorlerenComponent> components;  // Components associated with this process.

        /// <summary>
        /// Constructor of Torleren process details class.
        /// </summary>
        /// <param name="cpus">The string that specifies cpus affinity.</param>
        /// <param name="processId">The process ID.</param>
        /// <param name="type">The type of Torleren process.</param>
        public TorlerenProcessDetails( string cpus, int processId, TorlerenProcessType type )
        {
            this.cpus       = cpus;
            this.processId  = processId;
            this.type       = type;
        }

        /// <summary>
        /// Gets or sets the cpu string setting.
        /// </summary>
        public string CPUs
        {
            get { return cpus; }
            set { cpus = value; }
        }

        /// <summary>
        /// Gets or sets the process ID.
        /// </summary>
        public int ProcessId
        {
            get { return processId; }
            set { processId = value; }
        }

        /// <summary>
        /// Gets or sets the type of Torleren process.
        /// </summary>
        public TorlerenProcessType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Gets the array of Torleren components.
        /// </summary>
        public List<TorlerenComponent> Components
        {
            get
            {
                if (components == null)
                {
                    // Created lazily so callers never see a null list.
                    components = new List<TorlerenComponent>();
                }
                return components;
            }
        }

        /// <summary>
        /// Add a Torleren component into the components list.
        /// </summary>
        /// <param name="component">The component to add.</param>
        public void AddComponent(TorlerenComponent component)
        {
            if (component != null)
            {
                Components.Add(component);
            }
        }

        /// <summary>
        /// Determines if a Torleren process is the same process as the given Torleren process.
        /// </summary>
        /// <param name="process">The Torleren process to be compared.</param>
        /// <returns>true if the Torleren process is the same as the given Torleren process. Otherwise, returns false.</returns>
        public bool IsMatchProcess( TorlerenProcessDetails process )
        {
            bool isMatch = false;

            // Counts must match before the two-way containment check; both directions are needed
            // because lists may hold duplicates.
            if( process != null &&
                Type   == process.Type &&
                Components.Count == process.Components.Count )
            {
                isMatch = true;
                foreach( TorlerenComponent c in process.Components )
                {
                    if( !Contains( c ) )
                    {
                        isMatch = false;
                        break;
                    }
                }
                if( isMatch )
                {
                    foreach( TorlerenComponent c in Components )
                    {
                        if( !process.Contains( c ) )
                        {
                            isMatch = false;
                            break;
                        }
                    }
                }
            }

            return isMatch;
        }

        /// <summary>
        /// Determines if the process contains a given Torleren component.
        /// </summary>
        /// <param name="component">The TorlerenComponent to be examined.</param>
        /// <returns>True if the process contains a given Torleren component. Otherwise, returns false.</returns>
        public bool Contains( TorlerenComponent component )
        {
            bool result = false;
            // A null component is never contained.
            if( component != null )
            {
                foreach( TorlerenComponent c in Components )
                {
                    if( component.Equals( c ) )
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }
    }

    #endregion
}
