using System;
using System.Globalization;
using System.Threading;
using RalriFen.Client.Advanced;

namespace RalriFen.Client
{
	/// <summary>
	/// Represents a monitor for a set of servers.
	/// </summary>
	public sealed class ServerSystemMonitor : IDisposable
	{
		/// <summary>
		/// The maximum number of nodes that are monitored.
		/// </summary>
		private const int MaxNodeCount = 4;

		/// <summary>
		/// The associated server system.
		/// </summary>
		private readonly ServerSystem system;

		/// <summary>
		/// The individual node monitors, one for each node that is assigned to one of the switchable servers.
		/// </summary>
		private ServerNodeMonitor[] nodeMonitors;

		/// <summary>
		/// The event that fires when the monitors are requested to stop.
		/// </summary>
		private EventWaitHandle stopEvent;

		/// <summary>
		/// The node that is the preferred node to connect to.
		/// </summary>
		private ServerNode preferredNode;

		/// <summary>
		/// <c>true</c> if <see cref="ServerSystemMonitor.Dispose()"/> has been called; otherwise <c>false</c>.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Raised to indicate that the specified node is available.
		/// </summary>
		public event EventHandler<ServerNodeEventArgs> NodeAvailable;

		/// <summary>
		/// Raised to indicate that the specified node has shutdown.
		/// </summary>
		public event EventHandler<ServerNodeEventArgs> NodeShutdown;

		/// <summary>
		/// Raised to indicate that the specified node has failed.
		/// </summary>
		public event EventHandler<ServerNodeEventArgs> NodeFailed;

		/// <summary>
		/// Raised to indicate that the preferred node has changed.
		/// </summary>
		/// <remarks>
		/// <para>This event can be used to log events. To locate the Main Server the associated
		/// <see cref="ServerSystem.Connect(Int32,ScanMode)"/> or <see cref="Connection.Connect(Int32,ConnectionFlags)"/> methods
		/// should be used instead of this class.</para>
		/// </remarks>
		public event EventHandler<ServerNodeEventArgs> PreferredNodeChanged;

		/// <summary>
		/// The lock object.
		/// </summary>
		private readonly object lockObject = new object();

		/// <summary>
		/// Initialises a new instance of the <see cref="ServerSystemMonitor"/> class.
		/// </summary>
		/// <param name="system">The associated server system.</param>
		/// <exception cref="ArgumentNullException"><paramref name="system"/> is <c>null</c>.</exception>
		public ServerSystemMonitor(ServerSystem system)
		{
			if (system == null)
			{
				throw new ArgumentNullException("system");
			}
			this.system = system;
		}

		/// <summary>
		/// Gets a reference to the associated server system.
		/// </summary>
		public ServerSystem System
		{
			get
			{
				return this.system;
			}
		}

		/// <summary>
		/// Gets the preferred node to connect to.
		/// </summary>
		/// <remarks>
		/// <para>This property can be used to log events. To locate the Main Server the associated
		/// <see cref="ServerSystem.Connect(Int32,ScanMode)"/> or <see cref="Connection.Connect(Int32,ConnectionFlags)"/> methods
		/// should be used instead of this property.</para>
		/// </remarks>
		public ServerNode PreferredNode
		{
			get
			{
				lock (this.lockObject)
				{
					return this.preferredNode;
				}
			}
		}

		/// <summary>
		/// Releaes all resources used by the current instance.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Returns a value indicating whether the specified node is available.
		/// </summary>
		/// <param name="node">The node to be checked.</param>
		/// <returns><c>true</c> if the node is available; otherwise <c>false</c>.</returns>
		/// <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
		/// <exception cref="InvalidOperationException">
		/// <para>The monitoring lifecycle has not been initiated by calling <see cref="ServerSystemMonitor.Start"/>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para><paramref name="node"/> is not associated with this monitor.</para>
		/// </exception>
		public bool IsNodeAvailable(ServerNode node)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(null);
			}
			lock (this.lockObject)
			{
				if (this.nodeMonitors == null)
				{
					throw new InvalidOperationException(ExceptionMessages.InvalidOperation_MonitoringNotStarted);
				}
				// The array always has MaxNodeCount slots. Slots for unassigned nodes are null and
				// are skipped.
				for (int i = 0; i < MaxNodeCount; i++)
				{
					if ((this.nodeMonitors[i] != null) && (this.nodeMonitors[i].Node == node))
					{
						return this.nodeMonitors[i].IsAvailable;
					}
				}
				// Reached when node matches no monitored slot, including when node is null.
				throw new ArgumentException(ExceptionMessages.Argument_InvalidNode, "node");
			}
		}

		/// <summary>
		/// Returns details of the state of the specified node.
		/// </summary>
		/// <param name="node">The node to be checked.</param>
		/// <returns>The details of the server state; </returns>
		/// <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
		/// <exception cref="InvalidOperationException">
		/// <para>The monitoring lifecycle has not been initiated by calling <see cref="ServerSystemMonitor.Start"/>.</para>
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <para><paramref name="node"/> is not associated with this monitor.</para>
		/// </exception>
		public ServerStateDetails GetNodeState(ServerNode node)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(null);
			}
			lock (this.lockObject)
			{
				if (this.nodeMonitors == null)
				{
					throw new InvalidOperationException(ExceptionMessages.InvalidOperation_MonitoringNotStarted);
				}
				for (int i = 0; i < MaxNodeCount; i++)
				{
					if ((this.nodeMonitors[i] != null) && (this.nodeMonitors[i].Node == node))
					{
						return this.nodeMonitors[i].State;
					}
				}
				throw new ArgumentException(ExceptionMessages.Argument_InvalidNode, "node");
			}
		}

		/// <summary>
		/// Starts monitoring the server system.
		/// </summary>
		/// <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
		/// <exception cref="InvalidOperationException">
		/// <para>This instance has already started monitoring.</para>
		/// </exception>
		public void Start()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(null);
			}
			lock (this.lockObject)
			{
				if (this.nodeMonitors != null)
				{
					throw new InvalidOperationException(ExceptionMessages.InvalidOperation_MonitoringAlreadyStarted);
				}
				// A manual-reset event stays signalled once set, so a single Set releases every
				// node thread's wait, now or later.
				this.stopEvent = new ManualResetEvent(false);
				this.nodeMonitors = new ServerNodeMonitor[MaxNodeCount];
				for (int i = 0; i < MaxNodeCount; i++)
				{
					// Assumes system.Nodes has at least MaxNodeCount entries, one per slot.
					if (this.system.Nodes[i] != null)
					{
						this.nodeMonitors[i] = new ServerNodeMonitor(this, this.system.Nodes[i], this.stopEvent);
					}
				}
			}
		}

		/// <summary>
		/// Stops monitoring the server system.
		/// </summary>
		/// <remarks>
		/// <para>Calling this method has no effect if monitoring has not been started.</para>
		/// </remarks>
		/// <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
		public void Stop()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(null);
			}
			lock (this.lockObject)
			{
				if (this.stopEvent != null)
				{
					// Signal before closing so waiting threads wake and leave their loop. A thread
					// that next waits on the closed handle gets ObjectDisposedException, which
					// ThreadProc absorbs.
					this.stopEvent.Set();
					this.stopEvent.Close();
					this.stopEvent = null;
					// Clearing the monitors lets Start be called again.
					this.nodeMonitors = null;
					this.preferredNode = null;
				}
			}
		}

		private void OnNodeAvailable(ServerNode node)
		{
			// Copying the delegate to a local keeps an unsubscribe on another thread from nulling
			// it between the check and the call.
			var h = this.NodeAvailable;
			if (h != null)
			{
				h(this, new ServerNodeEventArgs(node));
			}
			// Every availability event is followed by a recomputation of the preferred node.
			this.OnNodeChange();
		}

		private void OnNodeShutdown(ServerNode node)
		{
			var h = this.NodeShutdown;
			if (h != null)
			{
				h(this, new ServerNodeEventArgs(node));
			}
			this.OnNodeChange();
		}

		private void OnNodeFailed(ServerNode node)
		{
			var h = this.NodeFailed;
			if (h != null)
			{
				h(this, new ServerNodeEventArgs(node));
			}
			this.OnNodeChange();
		}

		private void OnNodeChange()
		{
			ServerNode preferredNode = null;

			lock (this.lockObject)
			{
				if (this.nodeMonitors != null)
				{
					int lowestCost = Int32.MaxValue;
					foreach (var nodeMonitor in this.nodeMonitors)
					{
						if ((nodeMonitor != null) && nodeMonitor.IsAvailable)
						{
							// Picks the available node with the lowest Cost. On a tie, a later
							// node replaces the current choice only if it is Main. For example, A
							// (cost 2, Standby) then B (cost 2, Main) picks B, and A (cost 1,
							// Standby) then B (cost 2, Main) picks A.
							if ((nodeMonitor.Node.Cost < lowestCost) || ((nodeMonitor.State.State == ServerState.Main) && (nodeMonitor.Node.Cost == lowestCost)))
							{
								preferredNode = nodeMonitor.Node;
								lowestCost = nodeMonitor.Node.Cost;
							}
						}
					}
					// Listeners are told only when the choice actually changes, so repeated state
					// reports from the same node raise nothing.
					if (preferredNode == this.preferredNode)
					{
						return;
					}
					this.preferredNode = preferredNode;
				}
			}
			// The event is raised after the lock is released, so handlers never run while node
			// threads wait on it to record state.
			var h = this.PreferredNodeChanged;
			if (h != null)
			{
				h(this, new ServerNodeEventArgs(preferredNode));
			}
		}

		/// <summary>
		/// Releases the unmanaged and optionally the managed resources used by the current instance.
		/// </summary>
		/// <param name="disposing"><c>true</c> if both managed and unmanaged resources shall be released; <c>false</c> if only unmanaged resources shall be released.</param>
		private void Dispose(bool disposing)
		{
			if (disposing && !this.disposed)
			{
				if (this.stopEvent != null)
				{
					this.stopEvent.Set();
					this.stopEvent.Close();
				}
				this.disposed = true;
			}
		}

		private sealed class ServerNodeMonitor
		{
			private readonly ServerSystemMonitor systemMonitor;
			private readonly ServerNode node;
			private readonly Thread thread;
			private ServerStateDetails state;

			public ServerNodeMonitor(ServerSystemMonitor systemMonitor, ServerNode node, WaitHandle stopEvent)
			{
				this.systemMonitor = systemMonitor;
				this.node = node;
				// One background thread per node, so monitoring never keeps the process alive.
				this.thread = new Thread(new ParameterizedThreadStart(this.ThreadProc))
				{
					IsBackground = true,
					Name = String.Format(CultureInfo.InvariantCulture, "Server Node Monitor Thread ({0})", this.node),
				};
				this.thread.Start(stopEvent);
			}

			public ServerNode Node
			{
				get
				{
					return this.node;
				}
			}

			public ServerStateDetails State
			{
				get
				{
					return this.state;
				}
			}

			public bool IsAvailable
			{
				get
				{
					// A node counts as available only while its last reported state is Main or
					// Standby. A null state means no state is known.
					return (this.state != null) && ((this.state.State == ServerState.Main) || (this.state.State == ServerState.Standby));
				}
			}

			private void ThreadProc(object obj)
			{
				ScxComLinkServer server = null;
				EventWaitHandle shutdownEvent = new AutoResetEvent(false);
				try
				{
					// The handle order matters: index 0 is the stop request and index 1 is the
					// server-shutdown signal.
					var handles = new WaitHandle[] { (WaitHandle)obj, shutdownEvent, };
					for (; ; )
					{
						this.Poll(ref server, shutdownEvent);
						// Waits one PollInterval between polls. On timeout the loop simply polls
						// again.
						int index = WaitHandle.WaitAny(handles, this.node.PollInterval, false);
						if (index == 0)
						{
							// We're terminating
							break;
						}
						// A shutdown signal drops the connection, so the next Poll reconnects from
						// scratch.
						if (index != WaitHandle.WaitTimeout)
						{
							// The server has been shut down
							if (server != null)
							{
								server.Dispose();
								server = null;
							}
						}
					}
				}
				catch (ObjectDisposedException)
				{
					// This happens if the monitor is abruptly shutdown
				}
				finally
				{
					// Releases the connection on every exit path, including the stop request.
					if (server != null)
					{
						server.Dispose();
					}
				}
			}

			private void Poll(ref ScxComLinkServer server, EventWaitHandle shutdownEvent)
			{
				try
				{
					// Connects lazily. After any communications failure server is null again, so
					// the next poll retries the connection.
					if (server == null)
					{
						server = new ScxComLinkServer(this.node, String.Format(CultureInfo.InvariantCulture, "[{0}] System Monitor", Environment.MachineName));
						server.Connect(true);
						// Handlers are attached before AdviseStateChange so the first state
						// notification is not missed.
						server.ServerShutdown += delegate
						{
							// state is written under the system monitor's lock because other
							// threads read it under that same lock.
							lock (this.systemMonitor.lockObject)
							{
								this.state = null;
							}
							this.systemMonitor.OnNodeShutdown(this.node);
							shutdownEvent.Set();
						};
						server.StateChanged += delegate(object sender, StateChangeEventArgs e)
						{
							bool oldAvailable;
							bool newAvailable;
							lock (this.systemMonitor.lockObject)
							{
								oldAvailable = this.IsAvailable;
								this.state = e.StateDetails;
								newAvailable = this.IsAvailable;
							}
							// Only an unavailable-to-available transition raises NodeAvailable,
							// which itself recomputes the preferred node. Every other change just
							// recomputes.
							if (!oldAvailable)
							{
								if (newAvailable)
								{
									this.systemMonitor.OnNodeAvailable(this.node);
									return;
								}
							}
							this.systemMonitor.OnNodeChange();
						};
						server.AdviseStateChange();
					}
					server.Poll();
				}
				catch (CommunicationsException)
				{
					bool available;
					lock (this.systemMonitor.lockObject)
					{
						available = this.IsAvailable;
						this.state = null;
					}
					// NodeFailed fires only when the node was available. Repeated failures of a
					// node already down raise nothing.
					if (available)
					{
						this.systemMonitor.OnNodeFailed(this.node);
					}
					if (server != null)
					{
						server.Dispose();
						server = null;
					}
				}
			}
		}
	}
}
