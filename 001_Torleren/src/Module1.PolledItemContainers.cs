/*
 * Supplies the low-level plumbing for several ordered trees, a uint-keyed set, uint- and
 * string-keyed maps and a linked element list that hold polled items, device subscriptions, alarm
 * tags, alarm runtimes and property keys. All of these are reached through raw 32-bit pointers at
 * fixed byte offsets. In the trees built here, the head node pointer sits at offset 4 and the
 * allocator at offset 12. Their iterators hold a single node pointer, step in key order by one
 * shared successor walk, and compare equal only when they point at the same node. Elements are
 * built and torn down through thin forwarding chains that end in pair initializers or in-place
 * destroy routines, and of those destroy routines only the property key's does any work.
 * ApplyAlarmState and EvaluateAlarmExpression work directly on an alarm runtime record, turning a
 * tick timestamp or a code buffer into values handed to other routines.
 */
using std;

using JaldeMex.Alarm.DB.Server;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// Moves the iterator to the in-order successor of its pa._Node, using the same steps as
	/// StepUintSetIterator: stay on the head, else descend into the right subtree's minimum, else
	/// climb until the node just left is not a right child.
	/// </summary>
	internal static unsafe std.pw* AdvanceRuntimeTreeIterator(std.pw* iterator)
	{
		// A nonzero flag byte marks the head node, which acts as end(), so advancing end() leaves
		// it unchanged instead of walking off the tree.
		if (*jwr(*(int*)iterator) != 0)
		{
			return iterator;
		}
		// A real right child means the successor is the leftmost node of that subtree.
		if (*jwr(*(int*)jwu(*(int*)iterator)) == 0)
		{
			*(int*)iterator = jww(*(int*)jwu(*(int*)iterator));
			return iterator;
		}
		std.pa._Node* _Pnode;
		// With no right subtree, climb while the current node is its parent's right child. For
		// example, in the tree 2(1,3), stepping from 3 moves to 2 because 3 is 2's right child,
		// then stops at the head, so the iterator becomes end().
		while (true)
		{
			_Pnode = (std.pa._Node*)*(int*)jwt(*(int*)iterator);

			if (*jwr(_Pnode) != 0 || *(int*)iterator != *(int*)jwu(_Pnode))
			{
				break;
			}

			*(int*)iterator = (int)_Pnode;
		}
		*(int*)iterator = (int)_Pnode;
		return iterator;
	}


	/// <summary>
	/// Stores the node pointer in the iterator's first word and records the owning tree, so that
	/// later comparisons and steps act on a node that belongs to _Plist.
	/// </summary>
	internal static unsafe std.TagResetBase* ConstructTagResetIterator(std.TagResetBase* iterator, std.pd._Node* _Pnode, std.DeviceTagTreeBase* _Plist)
	{
		*(int*)iterator = (int)_Pnode;
		BindIteratorContainer((std._Iterator_base0*)iterator, (void*)_Plist);
		return iterator;
	}

	/// <summary>
	/// Runs the same successor walk as AdvanceRuntimeTreeIterator, over pd._Node links.
	/// </summary>
	internal static unsafe std.TagResetBase* AdvanceTagResetIterator(std.TagResetBase* iterator)
	{
		if (*jxf(*(int*)iterator) != 0)
		{
			return iterator;
		}

		if (*jxf(*(int*)jxi(*(int*)iterator)) == 0)
		{
			*(int*)iterator = jxk(*(int*)jxi(*(int*)iterator));
			return iterator;
		}

		std.pd._Node* _Pnode;
		while (true)
		{
			_Pnode = (std.pd._Node*)*(int*)jxh(*(int*)iterator);

			if (*jxf(_Pnode) != 0 || *(int*)iterator != *(int*)jxi(_Pnode))
			{
				break;
			}

			*(int*)iterator = (int)_Pnode;
		}
		*(int*)iterator = (int)_Pnode;
		return iterator;
	}


	/// <summary>
	/// Builds an iterator over ph._Node in the same way as ConstructTagResetIterator: node pointer
	/// first, then the container binding.
	/// </summary>
	internal static unsafe std.RuntimeResetBase* ConstructRuntimeResetIterator(std.RuntimeResetBase* iterator, std.ph._Node* _Pnode, std.RuntimeTreeBase* _Plist)
	{
		*(int*)iterator = (int)_Pnode;
		BindIteratorContainer((std._Iterator_base0*)iterator, (void*)_Plist);
		return iterator;
	}

	/// <summary>
	/// Runs the same successor walk as the other Advance methods, over ph._Node links, and leaves
	/// the head unchanged.
	/// </summary>
	internal static unsafe std.RuntimeResetBase* AdvanceRuntimeResetIterator(std.RuntimeResetBase* iterator)
	{
		if (*jxt(*(int*)iterator) != 0)
		{
			return iterator;
		}

		if (*jxt(*(int*)jxw(*(int*)iterator)) == 0)
		{
			*(int*)iterator = jxy(*(int*)jxw(*(int*)iterator));
			return iterator;
		}

		std.ph._Node* _Pnode;
		while (true)
		{
			_Pnode = (std.ph._Node*)*(int*)jxv(*(int*)iterator);

			if (*jxt(_Pnode) != 0 || *(int*)iterator != *(int*)jxw(_Pnode))
			{
				break;
			}

			*(int*)iterator = (int)_Pnode;
		}
		*(int*)iterator = (int)_Pnode;
		return iterator;
	}


	/// <summary>
	/// Returns the negation of ElementsEqual, so two elements differ exactly when CompareString
	/// returns nonzero.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ElementsDiffer(std.ElementPointer* _Left, std.ElementPointer* _Right)
	{
		uint num;
		if (!ElementsEqual(_Left, _Right))
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

	/// <summary>
	/// Hands kdc the allocator stored at offset 12 of the outer allocator object, and returns
	/// whatever end pointer kdc produces.
	/// </summary>
	internal static unsafe PolledDeviceSubscription** UninitializedCopySubscriptions(std.nk* allocator, std.mn _First, std.mn _Last, PolledDeviceSubscription** _Ptr)
	{
		PolledDeviceSubscription** result = kdc(_First, _Last, _Ptr, (std.nm*)((byte*)allocator + 12));
		return result;
	}

	/// <summary>
	/// Selects the overload by iterator category. GetSubscriptionIteratorCategory always yields the
	/// scalar-pointer tag, and that overload has an empty body, so no element in [_First, _Last) is
	/// touched and the subscriptions the pointers refer to are not released here.
	/// </summary>
	internal static unsafe void DestroySubscriptionRange(PolledDeviceSubscription** _First, PolledDeviceSubscription** _Last, std.nm* _Al)
	{
		std._Scalar_ptr_iterator_tag scalar_ptr_iterator_tag = GetSubscriptionIteratorCategory(_First, _Last);
		DestroySubscriptionRange(_First, _Last, _Al, scalar_ptr_iterator_tag);
	}

	/// <summary>
	/// Returns the argument unchanged, giving the element's address for the construct and destroy
	/// chains.
	/// </summary>
	internal static unsafe std.AlarmPropKey* AddressOfPropKey(std.AlarmPropKey* _Val)
	{
		std.AlarmPropKey* result = _Val;
		return result;
	}

	/// <summary>
	/// Runs the chain AllocatorDestroyPropKey → DestroyPropKeyInPlace → DeletePropKey with flags 0.
	/// The key's string buffer is finalized, but the key's own memory is not freed.
	/// </summary>
	internal static unsafe void DestroyPropKey(std.OpTreeSizeInfo* _Alval, std.AlarmPropKey* _Pdest)
	{
		AllocatorDestroyPropKey(_Alval, _Pdest);
	}

	/// <summary>
	/// Ignores _Val2 and returns the same allocator, so every rebound allocator here is the
	/// original object.
	/// </summary>
	internal static unsafe std.oq* RebindPropAllocator(std.oq* allocator, std.OpTreeSizeInfo* _Val2)
	{
		return allocator;
	}

	internal static unsafe std.pk* AddressOfTimedSubscription(std.pk* _Val)
	{
		std.pk* result = _Val;
		return result;
	}

	/// <summary>
	/// Ends in DestroyTimedSubscriptionInPlace, whose body is empty, so destroying a timed
	/// subscription element releases nothing.
	/// </summary>
	internal static unsafe void DestroyTimedSubscription(std.nz* _Alval, std.pk* _Pdest)
	{
		AllocatorDestroyTimedSubscription(_Alval, _Pdest);
	}

	internal static unsafe std.ou* RebindTimedSubscriptionAllocator(std.ou* allocator, std.nz* _Val2)
	{
		return allocator;
	}

	internal static unsafe std.pm* AddressOfSubscriptionItem(std.pm* _Val)
	{
		std.pm* result = _Val;
		return result;
	}

	/// <summary>
	/// Ends in an empty in-place destroy, so only the node that holds the item's two pointers is
	/// affected, never the objects they point at.
	/// </summary>
	internal static unsafe void DestroySubscriptionItem(std.oc* _Alval, std.pm* _Pdest)
	{
		AllocatorDestroySubscriptionItem(_Alval, _Pdest);
	}

	internal static unsafe std.ox* RebindSubscriptionItemAllocator(std.ox* allocator, std.oc* _Val2)
	{
		return allocator;
	}

	internal static unsafe PolledItem** AddressOfPolledItem(PolledItem** _Val)
	{
		PolledItem** result = _Val;
		return result;
	}
	/// <summary>
	/// Ends in an empty in-place destroy, so the PolledItem that the slot points at is left alive.
	/// </summary>
	internal static unsafe void DestroyPolledItem(std.of* _Alval, PolledItem** _Pdest)
	{
		AllocatorDestroyPolledItem(_Alval, _Pdest);
	}
	internal static unsafe std.oz* RebindPolledItemAllocator(std.oz* allocator, std.of* _Val2)
	{
		return allocator;
	}

	internal static unsafe std.AlarmTagKey* AddressOfAlarmTagKey(std.AlarmTagKey* _Val)
	{
		std.AlarmTagKey* result = _Val;
		return result;
	}

	/// <summary>
	/// Ends in an empty in-place destroy, so the tag and polled-item pointers in the key are not
	/// followed.
	/// </summary>
	internal static unsafe void DestroyAlarmTagKey(std.DeviceTagSizeInfo* _Alval, std.AlarmTagKey* _Pdest)
	{
		AllocatorDestroyAlarmTagKey(_Alval, _Pdest);
	}

	internal static unsafe std.pc* RebindAlarmTagAllocator(std.pc* allocator, std.DeviceTagSizeInfo* _Val2)
	{
		return allocator;
	}

	internal static unsafe std.AlarmRuntimeKey* AddressOfAlarmRuntimeKey(std.AlarmRuntimeKey* _Val)
	{
		std.AlarmRuntimeKey* result = _Val;
		return result;
	}

	/// <summary>
	/// Ends in an empty in-place destroy, so the ALMRUNTIME and PolledItem referenced by the key
	/// are not released.
	/// </summary>
	internal static unsafe void DestroyAlarmRuntimeKey(std.RuntimeSizeInfo* _Alval, std.AlarmRuntimeKey* _Pdest)
	{
		AllocatorDestroyAlarmRuntimeKey(_Alval, _Pdest);
	}

	internal static unsafe std.pg* RebindAlarmRuntimeAllocator(std.pg* allocator, std.RuntimeSizeInfo* _Val2)
	{
		return allocator;
	}

	/// <summary>
	/// Allocates one node from the allocator at offset 12 of the tree. Each of its three link
	/// fields is set to the pointer currently stored at offset 4, the slot that the End methods use
	/// as the end node, and its two flag bytes are cleared.
	/// </summary>
	internal static unsafe std.os._Node* BuyOpTreeHead(std.OpTreeBase* tree)
	{
		// The count of 1 asks for a single node, with no value constructed in it.
		std.os._Node* pNode = jvi((std.oq*)((byte*)tree + 12), 1u);
		*(int*)jvc(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jvd(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jve(pNode) = *(int*)((byte*)tree + 4);
		*jva(pNode) = 0;
		*jvb(pNode) = 0;
		return pNode;
	}

	internal static unsafe void AllocatorDestroyPropKey(std.OpTreeSizeInfo* allocator, std.AlarmPropKey* _Ptr)
	{
		DestroyPropKeyInPlace(_Ptr);
	}

	/// <summary>
	/// Same layout and steps as BuyOpTreeHead, for ov._Node in an nq tree.
	/// </summary>
	internal static unsafe std.ov._Node* BuyTimedSubscriptionHead(std.nq* tree)
	{
		std.ov._Node* pNode = jvw((std.ou*)((byte*)tree + 12), 1u);
		*(int*)jvq(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jvr(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jvs(pNode) = *(int*)((byte*)tree + 4);
		*jvo(pNode) = 0;
		*jvp(pNode) = 0;
		return pNode;
	}

	internal static unsafe void AllocatorDestroyTimedSubscription(std.nz* allocator, std.pk* _Ptr)
	{
		DestroyTimedSubscriptionInPlace(_Ptr);
	}

	/// <summary>
	/// Same layout and steps as BuyOpTreeHead, for oy._Node in an nr tree.
	/// </summary>
	internal static unsafe std.oy._Node* BuySubscriptionItemHead(std.nr* tree)
	{
		std.oy._Node* pNode = jwk((std.ox*)((byte*)tree + 12), 1u);
		*(int*)jwe(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jwf(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jwg(pNode) = *(int*)((byte*)tree + 4);
		*jwc(pNode) = 0;
		*jwd(pNode) = 0;
		return pNode;
	}

	internal static unsafe void AllocatorDestroySubscriptionItem(std.oc* allocator, std.pm* _Ptr)
	{
		DestroySubscriptionItemInPlace(_Ptr);
	}

	/// <summary>
	/// Same layout and steps as BuyOpTreeHead. Its pa._Node link fields are the ones
	/// AdvanceRuntimeTreeIterator later follows.
	/// </summary>
	internal static unsafe std.pa._Node* BuyPolledItemHead(std.ns* tree)
	{
		std.pa._Node* pNode = jwy((std.oz*)((byte*)tree + 12), 1u);
		*(int*)jws(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jwt(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jwu(pNode) = *(int*)((byte*)tree + 4);
		*jwq(pNode) = 0;
		*jwr(pNode) = 0;
		return pNode;
	}

	internal static unsafe void AllocatorDestroyPolledItem(std.of* allocator, PolledItem** _Ptr)
	{
		DestroyPolledItemInPlace(_Ptr);
	}

	/// <summary>
	/// Same layout and steps as BuyOpTreeHead, for pd._Node, matching the links used by
	/// AdvanceTagResetIterator.
	/// </summary>
	internal static unsafe std.pd._Node* BuyDeviceTagHead(std.DeviceTagTreeBase* tree)
	{
		std.pd._Node* pNode = jxm((std.pc*)((byte*)tree + 12), 1u);
		*(int*)jxg(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jxh(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jxi(pNode) = *(int*)((byte*)tree + 4);
		*jxe(pNode) = 0;
		*jxf(pNode) = 0;
		return pNode;
	}

	internal static unsafe void AllocatorDestroyAlarmTagKey(std.DeviceTagSizeInfo* allocator, std.AlarmTagKey* _Ptr)
	{
		DestroyAlarmTagKeyInPlace(_Ptr);
	}

	/// <summary>
	/// Same layout and steps as BuyOpTreeHead, for ph._Node, matching the links used by
	/// AdvanceRuntimeResetIterator.
	/// </summary>
	internal static unsafe std.ph._Node* BuyRuntimeHead(std.RuntimeTreeBase* tree)
	{
		std.ph._Node* pNode = jya((std.pg*)((byte*)tree + 12), 1u);
		*(int*)jxu(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jxv(pNode) = *(int*)((byte*)tree + 4);
		*(int*)jxw(pNode) = *(int*)((byte*)tree + 4);
		*jxs(pNode) = 0;
		*jxt(pNode) = 0;
		return pNode;
	}

	internal static unsafe void AllocatorDestroyAlarmRuntimeKey(std.RuntimeSizeInfo* allocator, std.AlarmRuntimeKey* _Ptr)
	{
		DestroyAlarmRuntimeKeyInPlace(_Ptr);
	}

	/// <summary>
	/// Two elements are equal only when CompareString reports 0, so this method and ElementsDiffer
	/// always give opposite answers.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ElementsEqual(std.ElementPointer* _Left, std.ElementPointer* _Right)
	{
		uint result;
		if (CompareString(_Left, _Right) == 0)
		{
			result = 1u;
		}
		else
		{
			result = 0u;
		}
		return result != 0u;
	}

	/// <summary>
	/// Always returns the scalar-pointer tag, which routes range destruction to the empty overload
	/// below.
	/// </summary>
	internal static unsafe std._Scalar_ptr_iterator_tag GetSubscriptionIteratorCategory(PolledDeviceSubscription** first, PolledDeviceSubscription** last)
	{
		return default(std._Scalar_ptr_iterator_tag);
	}

	internal unsafe static void DestroySubscriptionRange(PolledDeviceSubscription** _First, PolledDeviceSubscription** _Last, std.nm* _Al, std._Scalar_ptr_iterator_tag tag)
	{
	}

	internal static unsafe sbyte* ForwardString(sbyte* _Arg)
	{
		sbyte* result = _Arg;
		return result;
	}

	internal static unsafe std.AlarmPropKey* ForwardPropKey(std.AlarmPropKey* _Arg)
	{
		std.AlarmPropKey* result = _Arg;
		return result;
	}

	/// <summary>
	/// Passes the source through ForwardPropKey, which returns the same pointer, so kec receives
	/// _Src directly.
	/// </summary>
	internal static unsafe void ConstructPropKey(std.OpTreeSizeInfo* _Alval, std.AlarmPropKey* _Pdest, std.AlarmPropKey* _Src)
	{
		kec(_Alval, _Pdest, ForwardPropKey(_Src));
	}

	internal static unsafe std.pk* ForwardTimedSubscription(std.pk* _Arg)
	{
		std.pk* result = _Arg;
		return result;
	}

	internal static unsafe void ConstructTimedSubscription(std.nz* _Alval, std.pk* _Pdest, std.pk* _Src)
	{
		ked(_Alval, _Pdest, ForwardTimedSubscription(_Src));
	}

	internal static unsafe std.pm* ForwardSubscriptionItem(std.pm* _Arg)
	{
		std.pm* result = _Arg;
		return result;
	}

	internal static unsafe void ConstructSubscriptionItem(std.oc* _Alval, std.pm* _Pdest, std.pm* _Src)
	{
		kee(_Alval, _Pdest, ForwardSubscriptionItem(_Src));
	}

	internal static unsafe PolledItem** ForwardPolledItem(PolledItem** _Arg)
	{
		PolledItem** result = _Arg;
		return result;
	}

	internal static unsafe void ConstructPolledItem(std.of* _Alval, PolledItem** _Pdest, PolledItem** _Src)
	{
		kef(_Alval, _Pdest, ForwardPolledItem(_Src));
	}

	internal static unsafe std.AlarmTagKey* ForwardAlarmTagKey(std.AlarmTagKey* _Arg)
	{
		std.AlarmTagKey* result = _Arg;
		return result;
	}

	internal static unsafe void ConstructAlarmTagKey(std.DeviceTagSizeInfo* _Alval, std.AlarmTagKey* _Pdest, std.AlarmTagKey* _Src)
	{
		keg(_Alval, _Pdest, ForwardAlarmTagKey(_Src));
	}

	internal static unsafe std.AlarmRuntimeKey* ForwardAlarmRuntimeKey(std.AlarmRuntimeKey* _Arg)
	{
		std.AlarmRuntimeKey* result = _Arg;
		return result;
	}

	internal static unsafe void ConstructAlarmRuntimeKey(std.RuntimeSizeInfo* _Alval, std.AlarmRuntimeKey* _Pdest, std.AlarmRuntimeKey* _Src)
	{
		keh(_Alval, _Pdest, ForwardAlarmRuntimeKey(_Src));
	}

	/// <summary>
	/// Flags 0 clears bit 0, so DeletePropKey only finalizes the key and does not call delete on
	/// it.
	/// </summary>
	internal static unsafe void DestroyPropKeyInPlace(std.AlarmPropKey* _Ptr)
	{
		DeletePropKey(_Ptr, 0u);
	}

	internal static unsafe void DestroyTimedSubscriptionInPlace(std.pk* _Ptr)
	{
	}

	internal static unsafe void DestroySubscriptionItemInPlace(std.pm* _Ptr)
	{
	}

	internal static unsafe void DestroyPolledItemInPlace(PolledItem** _Ptr)
	{
	}

	internal static unsafe void DestroyAlarmTagKeyInPlace(std.AlarmTagKey* _Ptr)
	{
	}

	internal static unsafe void DestroyAlarmRuntimeKeyInPlace(std.AlarmRuntimeKey* _Ptr)
	{
	}

	/// <summary>
	/// Finalizes the key first. When bit 0 of flags is set, the memory is also released with
	/// delete. Either way the original pointer is returned.
	/// </summary>
	internal static unsafe void* DeletePropKey(std.AlarmPropKey* key, uint flags)
	{
		FinalizePropKey(key);
		if ((flags & 1) != 0)
		{
			delete(key);
		}
		return key;
	}

	internal static unsafe void FinalizePropKey(std.AlarmPropKey* key)
	{
		FinalizePropPair((std.AlarmPropPairBase*)key);
	}

	/// <summary>
	/// The pair begins with its string buffer, so passing the pair's address to jkm releases that
	/// buffer.
	/// </summary>
	internal static unsafe void FinalizePropPair(std.AlarmPropPairBase* pair)
	{
		jkm((std.StringBuffer*)pair);
	}

	/// <summary>
	/// Always returns the non-scalar tag, whatever the iterator or destination.
	/// </summary>
	internal static unsafe std._Nonscalar_ptr_iterator_tag GetSubscriptionCopyCategory(std.mn* iterator, PolledDeviceSubscription*** destination)
	{
		return default(std._Nonscalar_ptr_iterator_tag);
	}

	/// <summary>
	/// The iterator's first word is the element address, so dereferencing it is a plain read of
	/// that word.
	/// </summary>
	internal static unsafe PolledDeviceSubscription** DereferenceSubscriptionIterator(std.mn* iterator)
	{
		return (PolledDeviceSubscription**)*(int*)iterator;
	}

	/// <summary>
	/// Adds 4 bytes, the size of one pointer slot in this 32-bit layout, so each step moves to the
	/// next subscription pointer.
	/// </summary>
	internal static unsafe std.mn* IncrementSubscriptionIterator(std.mn* iterator)
	{
		*(int*)iterator = *(int*)iterator + 4;
		return iterator;
	}

	internal static unsafe void ConstructSubscription(std.nm* _Alval, PolledDeviceSubscription** _Pdest, PolledDeviceSubscription** _Src)
	{
		AllocatorConstructSubscription(_Alval, _Pdest, ForwardSubscription(_Src));
	}

	internal static unsafe void DestroySubscription(std.nm* _Alval, PolledDeviceSubscription** _Pdest)
	{
		AllocatorDestroySubscription(_Alval, _Pdest);
	}

	/// <summary>
	/// Copies from _Right's string buffer at offset 0 and its DeviceTag pointer at offset 28, so
	/// the key keeps that layout.
	/// </summary>
	internal static unsafe std.AlarmPropKey* CopyPropKey(std.AlarmPropKey* key, std.AlarmPropKey* _Right)
	{
		keu((std.AlarmPropPairBase*)key, (std.StringBuffer*)_Right, (DeviceTag**)((byte*)_Right + 28));
		return key;
	}

	/// <summary>
	/// The source holds an 8-byte timestamp at offset 0 and a subscription pointer at offset 8,
	/// which are copied field by field.
	/// </summary>
	internal static unsafe std.pk* CopyTimedSubscription(std.pk* pair, std.pk* _Right)
	{
		InitTimedSubscriptionPair((std.qa*)pair, (long*)_Right, (PolledDeviceSubscription**)((byte*)_Right + 8));
		return pair;
	}

	/// <summary>
	/// The source holds a subscription pointer at offset 0 and a PolledItem pointer at offset 4.
	/// Only the pointer values are copied, not the objects.
	/// </summary>
	internal static unsafe std.pm* CopySubscriptionItem(std.pm* pair, std.pm* _Right)
	{
		InitSubscriptionItemPair((std.qb*)pair, (PolledDeviceSubscription**)_Right, (PolledItem**)((byte*)_Right + 4));
		return pair;
	}

	/// <summary>
	/// Copies the DeviceTag pointer at offset 0 and the PolledItem pointer at offset 4, sharing the
	/// objects with the source.
	/// </summary>
	internal static unsafe std.AlarmTagKey* CopyAlarmTagKey(std.AlarmTagKey* key, std.AlarmTagKey* _Right)
	{
		InitAlarmTagPair((std.AlarmTagPairBase*)key, (DeviceTag**)_Right, (PolledItem**)((byte*)_Right + 4));
		return key;
	}

	/// <summary>
	/// Copies the ALMRUNTIME pointer at offset 0 and the PolledItem pointer at offset 4, sharing
	/// the objects with the source.
	/// </summary>
	internal static unsafe std.AlarmRuntimeKey* CopyAlarmRuntimeKey(std.AlarmRuntimeKey* key, std.AlarmRuntimeKey* _Right)
	{
		InitAlarmRuntimePair((std.AlarmRuntimePairBase*)key, (ALMRUNTIME**)_Right, (PolledItem**)((byte*)_Right + 4));
		return key;
	}

	internal static unsafe void AllocatorConstructSubscription(std.nm* allocator, PolledDeviceSubscription** _Ptr, PolledDeviceSubscription** _Val)
	{
		kfa(_Ptr, _Val);
	}

	internal static unsafe void AllocatorDestroySubscription(std.nm* allocator, PolledDeviceSubscription** _Ptr)
	{
		DestroySubscriptionSlot(_Ptr);
	}

	internal static unsafe PolledDeviceSubscription** ForwardSubscription(PolledDeviceSubscription** _Arg)
	{
		PolledDeviceSubscription** result = _Arg;
		return result;
	}

	/// <summary>
	/// Writes the full 64-bit timestamp first and then the 32-bit pointer at offset 8, matching the
	/// layout read by CopyTimedSubscription.
	/// </summary>
	internal static unsafe std.qa* InitTimedSubscriptionPair(std.qa* pair, long* _Val1, PolledDeviceSubscription** _Val2)
	{
		*(long*)pair = *ForwardTimestamp(_Val1);
		*(int*)((byte*)pair + 8) = *(int*)ForwardSubscriptionSlot(_Val2);
		return pair;
	}

	internal static unsafe std.qb* InitSubscriptionItemPair(std.qb* pair, PolledDeviceSubscription** _Val1, PolledItem** _Val2)
	{
		*(int*)pair = *(int*)ForwardSubscription(_Val1);
		*(int*)((byte*)pair + 4) = *(int*)ForwardPolledItem(_Val2);
		return pair;
	}

	internal static unsafe std.AlarmTagPairBase* InitAlarmTagPair(std.AlarmTagPairBase* pair, DeviceTag** _Val1, PolledItem** _Val2)
	{
		*(int*)pair = *(int*)ForwardDeviceTagSlot(_Val1);
		*(int*)((byte*)pair + 4) = *(int*)ForwardPolledItem(_Val2);
		return pair;
	}

	internal static unsafe std.AlarmRuntimePairBase* InitAlarmRuntimePair(std.AlarmRuntimePairBase* pair, ALMRUNTIME** _Val1, PolledItem** _Val2)
	{
		*(int*)pair = *(int*)ForwardAlarmRuntime(_Val1);
		*(int*)((byte*)pair + 4) = *(int*)ForwardPolledItem(_Val2);
		return pair;
	}

	internal unsafe static void DestroySubscriptionSlot(PolledDeviceSubscription** _Ptr)
	{
	}

	internal static unsafe std.StringBuffer* ForwardStringBuffer(std.StringBuffer* _Arg)
	{
		std.StringBuffer* result = _Arg;
		return result;
	}

	internal static unsafe DeviceTag** PassDeviceTag(DeviceTag** _Arg)
	{
		DeviceTag** result = _Arg;
		return result;
	}

	internal static unsafe long* ForwardTimestamp(long* _Arg)
	{
		long* result = _Arg;
		return result;
	}

	internal static unsafe PolledDeviceSubscription** ForwardSubscriptionSlot(PolledDeviceSubscription** _Arg)
	{
		PolledDeviceSubscription** result = _Arg;
		return result;
	}

	internal static unsafe ALMRUNTIME** ForwardAlarmRuntime(ALMRUNTIME** _Arg)
	{
		ALMRUNTIME** result = _Arg;
		return result;
	}

	/// <summary>
	/// Writes a new state into the alarm runtime, stamps its on or off time, and reports both the
	/// old and the new state to SetAlarmStateToRuntime.
	/// </summary>
	internal static unsafe void ApplyAlarmState(ALMRUNTIME* pAlarmRT, short newState, long llTimestamp)
	{
        int seconds;
        // Timestamps at or below the fixed offset give 0 seconds, never a negative count. Larger
        // ones give the whole seconds past the offset, because each second is 10,000,000 ticks.
        if (llTimestamp > 116444736000000000L)
        {
            seconds = (int)((llTimestamp - 116444736000000000L) / 10000000L);
        }
        else
        {
            seconds = 0;
        }
		int ulTxSec = seconds;
		// Milliseconds come from the remainder within the second, independent of the seconds
		// branch. For example, offset + 25,000,000 ticks gives 2 seconds and (5,000,000 / 10,000)
		// = 500 ms.
		uint ulTxMSec = (uint)(llTimestamp % 10000000L / 10000L);
		// The old state must be read before offset 26 is overwritten, because the final report
		// needs both values.
		short previousState = *(short*)((byte*)pAlarmRT + 26);
        *(short*)((byte*)pAlarmRT + 26) = newState;
        // If any bit of the mask 2063 is set in the new state, the on time is recorded. Otherwise
        // the off time is recorded.
        if ((newState & 2063) != 0)
        {
			AlmRuntimeSetOnTime(pAlarmRT, (uint)ulTxSec, ulTxMSec);
		}
		else
		{
			AlmRuntimeSetOffTime(pAlarmRT, (uint)ulTxSec, ulTxMSec);
		}
        *(sbyte*)((byte*)pAlarmRT + 30) = 0;
        *(short*)((byte*)pAlarmRT + 26) = (short)(*(short*)((byte*)pAlarmRT + 26) & -33);
        *(short*)((byte*)pAlarmRT + 28) = *(short*)((byte*)pAlarmRT + 26);
		// Reports the state after bit 32 has been cleared, not the raw newState argument.
		SetAlarmStateToRuntime(pAlarmRT, ulTxSec, (int)ulTxMSec, previousState, *(short*)((byte*)pAlarmRT + 26));
	}

	/// <summary>
	/// The first node is the head's link at offset 0, which SetNodeLeft reads, so an empty set
	/// yields the head itself, the same node as UintSetEnd.
	/// </summary>
	internal static unsafe std.sb* UintSetBegin(std.UintKeyedSet* set, std.sb* result)
	{
		ConstructUintSetIterator(result, *(int*)UintSetFirstNode(set), (std.sf*)set);
		return result;
	}

	internal static unsafe std.sb* UintSetEnd(std.UintKeyedSet* set, std.sb* result)
	{
		ConstructUintSetIterator(result, *(int*)((byte*)set + 4), (std.sf*)set);
		return result;
	}

	/// <summary>
	/// The element count is stored at offset 8 of the set.
	/// </summary>
	internal static unsafe uint UintSetSize(std.UintKeyedSet* set)
	{
		return (uint)(*(int*)((byte*)set + 8));
	}

	internal static unsafe std.sc* DereferenceUintSetIterator(std.sb* iterator)
	{
		std.sc* result = UintSetIteratorValue(iterator);
		return result;
	}

	internal static unsafe std.sb* IncrementUintSetIterator(std.sb* iterator)
	{
		AdvanceUintSetIterator((std.sd*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UintSetIteratorsDiffer(std.sd* iterator, std.sd* _Right)
	{
		uint num;
		if (!UintSetIteratorsEqual(iterator, _Right))
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

	/// <summary>
	/// SetNodeLeft reads the word at offset 0 of a node, so this returns the address of the head's
	/// first link.
	/// </summary>
	internal static unsafe std.SetKeyNode._Node** UintSetFirstNode(std.UintKeyedSet* set)
	{
		return SetNodeLeft(*(int*)((byte*)set + 4));
	}

	internal static unsafe std.sb* ConstructUintSetIterator(std.sb* iterator, std.SetKeyNode._Node* _Pnode, std.sf* _Plist)
	{
		InitUintSetIterator((std.sd*)iterator, _Pnode, _Plist);
		return iterator;
	}

	internal static unsafe std.sc* UintSetIteratorValue(std.sb* iterator)
	{
		return UintSetPointerValue((std.sd*)iterator);
	}

	internal static unsafe std.sd* AdvanceUintSetIterator(std.sd* iterator)
	{
		StepUintSetIterator((std.sg*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UintSetIteratorsEqual(std.sd* iterator, std.sd* _Right)
	{
		uint num;
		if (*(int*)iterator == *(int*)_Right)
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

	internal static unsafe std.SetKeyNode._Node** SetNodeLeft(std.SetKeyNode._Node* _Pnode)
	{
		return (std.SetKeyNode._Node**)_Pnode;
	}

	internal unsafe static std.sd* InitUintSetIterator(std.sd* iterator, std.SetKeyNode._Node* _Pnode, std.sf* _Plist)
	{
		BindUintSetIterator((std.sg*)iterator, _Pnode, _Plist);
		return iterator;
	}

	internal static unsafe std.sc* UintSetPointerValue(std.sd* iterator)
	{
		return SetNodeValue(*(int*)iterator);
	}

	/// <summary>
	/// The successor walk that every iterator in this file follows. Node fields are left at 0,
	/// parent at 4, right at 8, value at 12 and the nil flag at 21.
	/// </summary>
	internal static unsafe std.sg* StepUintSetIterator(std.sg* iterator)
	{
		if (*SetNodeIsNil(*(int*)iterator) != 0)
		{
			return iterator;
		}
		if (*SetNodeIsNil(*(int*)SetNodeRight(*(int*)iterator)) == 0)
		{
			*(int*)iterator = SetNodeMinimum(*(int*)SetNodeRight(*(int*)iterator));
			return iterator;
		}
		std.SetKeyNode._Node* _Pnode;
		while (true)
		{
			_Pnode = (std.SetKeyNode._Node*)*(int*)SetNodeParent(*(int*)iterator);

			if (*SetNodeIsNil(_Pnode) != 0 || *(int*)iterator != *(int*)SetNodeRight(_Pnode))
			{
				break;
			}

			*(int*)iterator = (int)_Pnode;
		}
		*(int*)iterator = (int)_Pnode;
		return iterator;
	}

	internal unsafe static sbyte* SetNodeIsNil(std.SetKeyNode._Node* _Pnode)
	{
		return (sbyte*)((byte*)_Pnode + 21);
	}

	internal unsafe static std.SetKeyNode._Node** SetNodeParent(std.SetKeyNode._Node* _Pnode)
	{
		return (std.SetKeyNode._Node**)((byte*)_Pnode + 4);
	}

	internal static unsafe std.SetKeyNode._Node** SetNodeRight(std.SetKeyNode._Node* _Pnode)
	{
		return (std.SetKeyNode._Node**)((byte*)_Pnode + 8);
	}

	internal static unsafe std.sc* SetNodeValue(std.SetKeyNode._Node* _Pnode)
	{
		return (std.sc*)((byte*)_Pnode + 12);
	}

	/// <summary>
	/// Follows left links until the next one is flagged nil, so the node returned has no real left
	/// child.
	/// </summary>
	internal static unsafe std.SetKeyNode._Node* SetNodeMinimum(std.SetKeyNode._Node* _Pnode)
	{
		while (*SetNodeIsNil(*(int*)SetNodeLeft(_Pnode)) == 0)
		{
			_Pnode = (std.SetKeyNode._Node*)*(int*)SetNodeLeft(_Pnode);
		}
		std.SetKeyNode._Node* result = _Pnode;
		return result;
	}

	internal static unsafe std.sg* BindUintSetIterator(std.sg* iterator, std.SetKeyNode._Node* _Pnode, std.sf* _Plist)
	{
		*(int*)iterator = (int)_Pnode;
		BindIteratorContainer((std._Iterator_base0*)iterator, (void*)_Plist);
		return iterator;
	}

	/// <summary>
	/// Orders elements by _stricmp, so strings that differ only in letter case are equivalent. A
	/// container ordered this way treats "Tag" and "TAG" as the same key.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool CaseInsensitiveLess(case_independent_less* comparer, std.ElementPointer* left, std.ElementPointer* right)
	{
		uint result;
		if (_stricmp(GetElementString(left), GetElementString(right)) < 0)
		{
			result = 1u;
		}
		else
		{
			result = 0u;
		}
		return result != 0u;
	}

	/// <summary>
	/// The runtime record's pointer is stored at offset 4 of the wrapper object.
	/// </summary>
	internal static unsafe ALMRUNTIME* GetAlarmRuntime(AlarmRuntimeObject* runtimeObject)
	{
		return (ALMRUNTIME*)*(int*)((byte*)runtimeObject + 4);
	}

	/// <summary>
	/// Destroys the contents through DestroyTagListAux, then frees the object only when bit 0 of
	/// flags is set.
	/// </summary>
	internal static unsafe void* DeleteTagListAux(std.tk* aux, uint flags)
	{
		DestroyTagListAux(aux);
		if ((flags & 1) != 0)
		{
			delete(aux);
		}
		return aux;
	}

	internal static unsafe void DestroyTagListAux(std.tk* aux)
	{
		kln((std.tp*)aux);
	}

	internal unsafe static void DestroyBlockListAux(std.tl* aux)
	{
		klx((std.tr*)aux);
	}

	/// <summary>
	/// Calls klh only when IsAlarmDBInitialized returns nonzero. Otherwise the call does nothing.
	/// </summary>
	internal static unsafe void UpdateAlarmIfInitialized(ALMRUNTIME* pAlarmRT)
	{
		if (IsAlarmDBInitialized() == 0)
		{
			return;
		}
		klh(pAlarmRT);
	}

	/// <summary>
	/// Returns 1 only for a non-null buffer whose bytes 0, 1 and 6 are 1, 7 and 255. Any other
	/// buffer, including null, gives 0.
	/// </summary>
	internal static unsafe byte IsLiteralCicode(byte* pCode)
	{
		byte result = 0;
		byte b;
		if (pCode != null && *pCode == 1 && pCode[1] == 7)
		{
			if (pCode[6] == 255)
			{
				result = 1;
			}
		}
		b = result;
		return b;
	}

	/// <summary>
	/// Produces the expression text for an alarm runtime and passes it, with its length, to klk.
	/// </summary>
	internal unsafe static void EvaluateAlarmExpression(ALMRUNTIME* pAlarmRT)
	{
		sbyte* text = null;
		short length = 0;
		// The database pointer is read from offset 35 of the runtime, and the code pointer from
		// offset 30 of that database.
		AlarmDatabase* alarmDb = (AlarmDatabase*)*(int*)((byte*)pAlarmRT + 35);
		byte* ptr = (byte*)*(int*)((byte*)alarmDb + 30);
		// When the byte check matches, nothing is executed, and klk receives a null text with
		// length 0.
		if (IsLiteralCicode(ptr) == 0)
		{
			// The address of the field at offset 30 is passed, not the code pointer read from it.
			// The length is cut to a short.
			text = CicodeExecStrEx((byte*)alarmDb + 30, hAlarmCluster);
			length = (short)strlen(text);
		}
		klk(pAlarmRT, text, length);
	}

	internal static unsafe sbyte* GetElementString(std.ElementPointer* element)
	{
		sbyte* result = jre(element);
		return result;
	}

	internal static unsafe std.sz* UintMapBegin(std.tp* map, std.sz* result)
	{
		ConstructUintMapIterator(result, *(int*)UintMapFirstNode(map), (std.ud*)map);
		return result;
	}

	internal static unsafe std.sz* UintMapEnd(std.tp* map, std.sz* result)
	{
		ConstructUintMapIterator(result, *(int*)((byte*)map + 4), (std.ud*)map);
		return result;
	}

	internal static unsafe std.sz* ShiftUintMapIterator(std.sz* iterator)
	{
		ShiftUintMapPointer((std.ta*)iterator);
		return iterator;
	}

	internal static unsafe std.tq* DereferenceUintMapIterator(std.sz* iterator)
	{
		std.tq* result = UintMapIteratorValue(iterator);
		return result;
	}

	internal static unsafe std.sz* IncrementUintMapIterator(std.sz* iterator)
	{
		IncrementUintMapPointer((std.ta*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UintMapIteratorsDiffer(std.ta* iterator, std.ta* _Right)
	{
		uint num;
		if (!UintMapIteratorsEqual(iterator, _Right))
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

	internal static unsafe std.tb* StringMapBegin(std.tr* map, std.tb* result)
	{
		ConstructStringMapIterator(result, *(int*)StringMapFirstNode(map), (std.uk*)map);
		return result;
	}

	internal static unsafe std.tb* StringMapEnd(std.tr* map, std.tb* result)
	{
		ConstructStringMapIterator(result, *(int*)((byte*)map + 4), (std.uk*)map);
		return result;
	}

	internal static unsafe std.ts* DereferenceStringMapIterator(std.tb* iterator)
	{
		std.ts* result = StringMapIteratorValue(iterator);
		return result;
	}

	internal static unsafe std.tb* IncrementStringMapIterator(std.tb* iterator)
	{
		IncrementStringMapPointer((std.tc*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringMapIteratorsDiffer(std.tc* iterator, std.tc* _Right)
	{
		uint num;
		if (!kno(iterator, _Right))
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

	/// <summary>
	/// Begin is the node in the head's first link, and End is the head, so an empty list gives
	/// equal iterators.
	/// </summary>
	internal static unsafe std.tt* ElementListBegin(std.tn* list, std.tt* result)
	{
		kny(result, *(int*)knu(*(int*)list), (std.um*)list);
		return result;
	}

	internal static unsafe std.tt* ElementListEnd(std.tn* list, std.tt* result)
	{
		kny(result, *(int*)list, (std.um*)list);
		return result;
	}

	/// <summary>
	/// The element count is stored at offset 4 of the list.
	/// </summary>
	internal static unsafe uint ElementListSize(std.tn* list)
	{
		return (uint)(*(int*)((byte*)list + 4));
	}

	internal static unsafe void ClearElementList(std.tn* list)
	{
		// Saves the first node, then points both head links back at the head and zeroes the count.
		// The list is therefore empty and consistent before any node is freed.
		std.un._Node* ptr = (std.un._Node*)*(int*)knu(*(int*)list);
		*(int*)knu(*(int*)list) = *(int*)list;
		*(int*)knv(*(int*)list) = *(int*)list;
		*(int*)((byte*)list + 4) = 0;
		// The list is circular, so the walk ends when it comes back to the head.
		while ((int)ptr != *(int*)list)
		{
			// The next link is read before the node is freed, because the node's memory is gone
			// after knx releases one node through the allocator at offset 8.
			std.un._Node* next = (std.un._Node*)*(int*)knu(ptr);
			kqn((std.uo*)((byte*)list + 8), ptr);
			knx((std.uo*)((byte*)list + 8), ptr, 1u);
			ptr = next;
		}
	}

    internal static unsafe std.ElementPointer* DereferenceElementListIterator(std.tt* iterator)
	{
		std.ElementPointer* result = knz((std.td*)iterator);
		return result;
	}

	internal static unsafe std.tt* IncrementElementListIterator(std.tt* iterator)
	{
		koa((std.td*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ElementListIteratorsDiffer(std.td* iterator, std.td* _Right)
	{
		uint num;
		if (!kob(iterator, _Right))
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

    /// <summary>
    /// Wraps the node that koe returns for the key in an iterator bound to this map.
    /// </summary>
    internal static unsafe std.sz* FindInUintMap(std.tp* map, std.sz* result, uint* _Keyval)
	{
		ConstructUintMapIterator(result, koe(map, _Keyval), (std.ud*)map);
		return result;
	}

	/// <summary>
	/// kod fills the caller-supplied result, which is then returned.
	/// </summary>
	internal static unsafe std.ub* InsertIntoUintMap(std.tp* map, std.ub* result, uint* _Keyval)
	{
		kod(map, result, _Keyval);
		return result;
	}

	internal static unsafe std.uc._Node** UintMapFirstNode(std.tp* map)
	{
		std.uc._Node** result = kog(*(int*)((byte*)map + 4));
		return result;
	}

	/// <summary>
	/// Releases the single head node at offset 4 through the allocator at offset 12.
	/// </summary>
	internal static unsafe void FreeUintMapHead(std.ud* map)
	{
		koi((std.ur*)((byte*)map + 12), *(int*)((byte*)map + 4), 1u);
	}

	internal static unsafe uint* UintMapNodeKey(std.uc._Node* _Pnode)
	{
		uint* result = kqo(koh(_Pnode));
		return result;
	}

	internal unsafe static std.ty* ReturnUintMapPair(std.ty* pair)
	{
		return pair;
	}

	/// <summary>
	/// Compares keys as unsigned. For example, 0xFFFFFFFF is not less than 1, though it would be if
	/// read as the signed value -1.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UintKeyLess(std.KeyComparer* comparer, uint* _Left, uint* _Right)
	{
		uint result;
		if ((uint)(*(int*)_Left) < (uint)(*(int*)_Right))
		{
			result = 1u;
		}
		else
		{
			result = 0u;
		}
		return result != 0u;
	}

	internal static unsafe std.sz* ConstructUintMapIterator(std.sz* iterator, std.uc._Node* _Pnode, std.ud* _Plist)
	{
		kmz((std.ta*)iterator, _Pnode, _Plist);
		return iterator;
	}

	internal static unsafe std.tq* UintMapIteratorValue(std.sz* iterator)
	{
		std.tq* result = koj((std.ta*)iterator);
		return result;
	}

	internal static unsafe std.ta* ShiftUintMapPointer(std.ta* iterator)
	{
		kok((std.ue*)iterator);
		return iterator;
	}

	internal static unsafe std.ta* IncrementUintMapPointer(std.ta* iterator)
	{
		kol((std.ue*)iterator);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool UintMapIteratorsEqual(std.ta* iterator, std.ta* _Right)
	{
		uint num;
		if (*(int*)iterator == *(int*)_Right)
		{
			num = 1u;
		}
		else
		{
			num = 0u;
		}
		return num != 0u;
	}

	internal static unsafe std.uc._Node* UintMapIteratorNode(std.ue* iterator)
	{
		std.uc._Node* result = (std.uc._Node*)*(int*)iterator;
		return result;
	}

	internal unsafe static std.tb* FindInStringMap(std.tr* map, std.tb* result, std.ElementPointer* _Keyval)
	{
		ConstructStringMapIterator(result, koo(map, _Keyval), (std.uk*)map);
		return result;
	}

	internal static unsafe std.ui* SearchStringMap(std.tr* map, std.ui* result, std.ElementPointer* _Keyval)
	{
		kon(map, result, _Keyval);
		return result;
	}

	internal static unsafe std.uj._Node** StringMapFirstNode(std.tr* map)
	{
		std.uj._Node** result = koq(*(int*)((byte*)map + 4));
		return result;
	}

	/// <summary>
	/// Releases the string map's single head node at offset 4 through the allocator at offset 12,
	/// the same way FreeUintMapHead does.
	/// </summary>
	internal static unsafe void FreeStringMapHead(std.uk* map)
	{
		kos((std.us*)((byte*)map + 12), *(int*)((byte*)map + 4), 1u);
	}

	internal static unsafe std.ElementPointer* StringMapNodeKey(std.uj._Node* _Pnode)
	{
		std.ElementPointer* result = kqp(kor(_Pnode));
		return result;
	}

	internal static unsafe std.uf* ReturnElementListIterator(std.uf* iterator)
	{
		return iterator;
	}

	/// <summary>
	/// Hands the node and map to kot, which fills the iterator, and returns the iterator for
	/// chaining.
	/// </summary>
	internal unsafe static std.tb* ConstructStringMapIterator(std.tb* iterator, std.uj._Node* _Pnode, std.uk* _Plist)
	{
		kot((std.tc*)iterator, _Pnode, _Plist);
		return iterator;
	}

	internal static unsafe std.ts* StringMapIteratorValue(std.tb* iterator)
	{
		std.ts* result = kou((std.tc*)iterator);
		return result;
	}

	internal static unsafe std.tc* IncrementStringMapPointer(std.tc* iterator)
	{
		kov((std.ul*)iterator);
		return iterator;
	}
}
