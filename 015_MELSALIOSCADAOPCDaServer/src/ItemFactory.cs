/*
 * Creates Items asynchronously on a task queue: it strips an optional [n] index from the item ID,
 * resolves a tag reference for the remaining name through the client, and builds a remote tag
 * proxy and subscription-proxy factory for that reference. Each Item receives the factory's server
 * handle, converter, cultures and diagnostics, which are shared by every item this factory
 * creates.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.PSI.Client.Interfaces;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    class ItemFactory : IItemFactory
    {
        private readonly uint _opcServerHandle;
        private readonly IClientProxy _client;
        private readonly IPsiOpcConverter _psiConvertor;
        private readonly ICultures _cultures;
        private readonly IServerDiagnosticsInternal _serverDiagnostics;
        
        public ItemFactory(uint opcServerHandle, IClientProxy client, IPsiOpcConverter psiConvertor, ICultures cultures, IServerDiagnosticsInternal serverDiagnostics)
        {
            _opcServerHandle = opcServerHandle;
            _client = client;
            _psiConvertor = psiConvertor;
            _cultures = cultures;
            _serverDiagnostics = serverDiagnostics;
        }

        public IterativeTask<IItem> CreateItem(ITaskQueue taskQueue, string itemId, uint clientHandle, uint serverGroupHandle, VarEnum variantType, TypeCode itemType, int locale, uint updateRate, float percentDeadband, bool active)
        {
            return new IterativeTask<IItem>(taskQueue, x => IterativeCreateItem(x, taskQueue, itemId, clientHandle, serverGroupHandle, variantType, itemType, locale, updateRate, percentDeadband, active));
        }

        private IEnumerator<ITask> IterativeCreateItem(IterativeTask<IItem> parentTask, ITaskQueue taskQueue, string itemId, uint clientHandle, uint serverGroupHandle, VarEnum variantType, TypeCode itemType, int locale, uint updateRate, float percentDeadband, bool active)
        {
            var itemIndex = -1;
            var itemIdNoIndex = itemId;
            // Malformed index suffixes such as "Pump[x]" or "Pump[]" are rejected as E_INVALIDARG;
            // "Pump[-1]" passes with index -1 and the full ID kept.
            if (!Item.TryParseIndex(itemId, out itemIdNoIndex, out itemIndex))
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "item, \"" + itemId + "\" invalid index - not a number");
            }

            // The reference is resolved for the name without the index, so "Tag[0]" and "Tag[1]"
            // resolve the same tag name.
            var createTagReferenceTask = _client.CreateTagReferenceFromTagName(itemIdNoIndex);
            yield return createTagReferenceTask;
            var tagReference = createTagReferenceTask.Prop1; 

            var tagProxy = new RemoteTagProxy(taskQueue, tagReference, _client.GetClient());
            var subcriptionProxyFactory = new SubscriptionProxyFactory(taskQueue, tagReference);
            // The item's ItemID is the name without the index suffix, and each item gets its own
            // tag proxy and subscription factory.
            parentTask.Prop1 = new Item(itemIdNoIndex, itemIndex, _opcServerHandle, clientHandle, serverGroupHandle, variantType, itemType, locale, updateRate, percentDeadband, active, tagProxy, subcriptionProxyFactory, _psiConvertor, _cultures, _serverDiagnostics);
        }
    }
}
