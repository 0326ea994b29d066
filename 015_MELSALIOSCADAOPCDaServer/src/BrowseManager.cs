/*
 * Serves OPC browse requests by asking the DA 2.05 or DA 3.0 browse proxy for a task, running it
 * with EnqueueAndWait, and unpacking the result. For most calls, Prop1 of the task holds the
 * OpcError and Prop2 holds the data. Each proxy is created lazily inside a task on the shared
 * browse queue, so the proxy fields are checked and set only from that queue. The namespace type
 * is fixed at construction. ReleaseBrowse releases whichever proxies exist through a fork/join
 * task that is queued behind pending work.
 */
using System.Collections.Generic;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;

namespace MELSALIO.SCADA.OPC.DaServer
{
	internal class BrowseManager : IBrowseInternal
	{
		private ITaskQueue _opcBrowseTaskQueue;
		private IDa205Browse _da205BrowseProxy;
		private IDa300Browse _da300BrowseProxy;
		private ScadaBrowseHierarchy _namespaceType;
		private IBrowseFactoryInternal _browseFactoryInternal;

		/// <summary>
		/// The null check and creation run as a task on the browse queue, and the getter blocks
		/// until that task is done. Two callers therefore cannot both see null and create two
		/// proxies. The getter then returns the stored proxy.
		/// </summary>
		protected IDa205Browse Da205BrowseProxy
		{
			get
			{
				var getBrowseProxyTask = new Task(_opcBrowseTaskQueue, myTask =>
				{
					if (_da205BrowseProxy == null)
					{
						_da205BrowseProxy = _browseFactoryInternal.CreateDa205Browse();
					}
				});
				getBrowseProxyTask.EnqueueAndWait();

				return _da205BrowseProxy;
			}
		}

		/// <summary>
		/// Same lazy, queue-serialized creation as the DA 2.05 getter, but for the DA 3.0 proxy
		/// used by Browse and GetProperties.
		/// </summary>
		protected IDa300Browse Da300BrowseProxy
		{
			get
			{
				var getBrowseProxyTask = new Task(_opcBrowseTaskQueue, myTask =>
				{
					if (_da300BrowseProxy == null)
					{
						_da300BrowseProxy = _browseFactoryInternal.CreateDa300Browse();
					}
				});
				getBrowseProxyTask.EnqueueAndWait();

				return _da300BrowseProxy;
			}
		}

		public BrowseManager(ITaskQueue taskQueue, ScadaBrowseHierarchy namespaceType, IBrowseFactoryInternal browseFactoryInternal)
		{
			_opcBrowseTaskQueue = taskQueue;
			_namespaceType = namespaceType;
			_browseFactoryInternal = browseFactoryInternal;
		}

		/// <summary>
		/// The proxy only builds the task; nothing happens until EnqueueAndWait runs it on the
		/// browse queue. After that, Prop2 holds the item names and Prop1 the error.
		/// </summary>
		public OpcError BrowseOpcItemIDs(BrowseFilterType browseFilterType, string filterCriteria, out string[] items)
		{
			var browseItemsTask = Da205BrowseProxy.BrowseOpcItemIDs(browseFilterType, filterCriteria);
			browseItemsTask.EnqueueAndWait();
			items = browseItemsTask.Prop2;
			return browseItemsTask.Prop1;
		}

		public OpcError GetItemID(string itemDataID, out string itemID)
		{
			var getItemIdTask = Da205BrowseProxy.GetItemID(itemDataID);
			getItemIdTask.EnqueueAndWait();
			itemID = getItemIdTask.Prop2;
			return getItemIdTask.Prop1;
		}

		public OpcError ChangeBrowsePosition(BrowseDirection browseDirection, string stringInput)
		{
			// Only Prop1 is read, since a position change returns no data.
			var changeBrowsePositionTask = Da205BrowseProxy.ChangeBrowsePosition(browseDirection, stringInput); 
			changeBrowsePositionTask.EnqueueAndWait();
			return changeBrowsePositionTask.Prop1;
		}

		/// <summary>
		/// Answered from the value passed to the constructor, with no task and no proxy creation.
		/// </summary>
		public ScadaBrowseHierarchy QueryOrganization()
		{
			return _namespaceType;
		}

		public OpcError QueryAvailableProperties(string itemID, out OpcItemPropertyInternal[] itemPropertiesInternal)
		{
			var queryAvailablePropertiesTask = Da205BrowseProxy.QueryAvailableProperties(itemID);
			queryAvailablePropertiesTask.EnqueueAndWait();

			itemPropertiesInternal = queryAvailablePropertiesTask.Prop2;
			return queryAvailablePropertiesTask.Prop1;
		}

		public OpcError GetItemProperties(string itemID, PropertyIDEnum[] propertyIDs, out OpcItemPropertyInternal[] itemPropertiesInternal)
		{
			var getItemPropertiesTask = Da205BrowseProxy.GetItemProperties(itemID, propertyIDs);
			getItemPropertiesTask.EnqueueAndWait();

			itemPropertiesInternal = getItemPropertiesTask.Prop2;
			return getItemPropertiesTask.Prop1;
		}

		public OpcError LookupItemIDs(string itemID, PropertyIDEnum[] propertyIDs, out OpcItemPropertyInternal[] itemPropertiesInternal)
		{
			var lookupItemIdsTask = Da205BrowseProxy.LookupItemIDs(itemID, propertyIDs);
			lookupItemIdsTask.EnqueueAndWait();

			itemPropertiesInternal = lookupItemIdsTask.Prop2;
			return lookupItemIdsTask.Prop1;
		}

		public OpcError Browse(string itemID, string continuationPoint, uint maxElementsReturned, OpcBrowseFilter browseFilter, string elementNameFilter, string vendorFilter, bool returnAllProperties, bool returnPropertyValues, PropertyIDEnum[] propertyIDs, out BrowseOutput browseOutput)
		{
			// Uses the DA 3.0 proxy; the methods above use the DA 2.05 proxy.
			var browseTask = Da300BrowseProxy.Browse(itemID, continuationPoint, maxElementsReturned, browseFilter,
				elementNameFilter, vendorFilter, returnAllProperties, returnPropertyValues, propertyIDs);
			browseTask.EnqueueAndWait();

			browseOutput = browseTask.Prop2;
			return browseTask.Prop1;
		}

		public OpcError GetProperties(string[] itemIDs, bool bReturnPropertyValues, PropertyIDEnum[] propertyIDs, out OpcItemPropertiesInternal[] itemPropertiesArray)
		{
			// The proxy takes propertyIDs before bReturnPropertyValues, the reverse of this
			// method's parameter order.
			var getPropertiesTask = Da300BrowseProxy.GetProperties(itemIDs, propertyIDs, bReturnPropertyValues);
			getPropertiesTask.EnqueueAndWait();

			itemPropertiesArray = getPropertiesTask.Prop2;
			return getPropertiesTask.Prop1;
		}

		/// <summary>
		/// Releases operation state
		/// </summary>
		public void ReleaseBrowse()
		{
			// The release browse call is queued after existing tasks so that any existing browse calls can
			// finish normally (and avoid a "server stopping" exception). However, we don't want to queue further 
			// tasks while we do this (to avoid Release (and thus CreateProxy) being called more than once), 
			// so use a fork/join
			var releaseBrowseProxiesTask = new ForkJoinTask(_opcBrowseTaskQueue, ReleaseBrowseProxies);
			releaseBrowseProxiesTask.EnqueueAndWait();
		}

		/// <summary>
		/// This is the iterator for the fork/join task. Each yielded Release task belongs to a
		/// proxy that was created, so a proxy that was never created is skipped. If neither proxy
		/// exists, nothing is yielded.
		/// </summary>
		private IEnumerator<ITask> ReleaseBrowseProxies(ForkJoinTask forkJoinTask)
		{
			if (_da205BrowseProxy != null)
			{
				yield return _da205BrowseProxy.Release();
			}

			if (_da300BrowseProxy != null)
			{
				yield return _da300BrowseProxy.Release();
			}
		}
	}
}
