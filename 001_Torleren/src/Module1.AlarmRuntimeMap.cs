/*
 * Builds two red-black trees, a doubly linked list and alarm-restore helpers by hand, reaching
 * every field through raw pointer offsets that assume 4-byte pointers. The two trees share the
 * same algorithms: one is searched by a uint key and stores 8-byte pairs of that key and an
 * AlarmRuntimeObject pointer, the other is ordered by case_independent_less over an ElementPointer
 * key. Each tree object keeps its head node pointer at offset 4 and its element count at offset 8;
 * the head's parent link is the root and its right link is the rightmost node. Node memory is
 * released only by the Deallocate methods, so value teardown runs with delete flag 0.
 * RestoreAlarmState replays a saved state block onto a runtime alarm and reports progress against
 * the total set by SetRestoreAlarmCount.
 */
using System;
using Torleren.Platform.PSI.Interfaces;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Interfaces;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Security;
using Torleren.PelnoVik.DSServers;
using Torleren.Platform.Logging;
using Torleren.PelnoVik.Kernel;
using JaldeMex.Alarm.DB.Server;
using Torleren.Platform.Tasks;
internal unsafe partial class Module1
{

    /// <summary>
    /// Two iterators are equal when their first 32-bit fields, the stored node pointers, match; the
    /// owning container is not compared.
    /// </summary>
    [return: MarshalAsAttribute(UnmanagedType.U1)]
	internal static bool TreeIteratorsEqual(std.tc *self, std.tc *_Right) {
		return (*(int *)((IntPtr)self + 0) == *(int *)(IntPtr)_Right ? 1 : 0) != 0;
	}
    internal static std.uj._Node *TreeIteratorNode(std.ul *self) {
		return *(std.uj._Node **)self;
	}
    internal static void DestroyList(std.tn *self) {
		kml((std.tn *)((IntPtr)self + 0));
	}
    /// <summary>
    /// Frees the list's head node, whose pointer is at offset 0, through the node allocator at
    /// offset 8; only that one node is released, not the chain behind it.
    /// </summary>
    internal static void FreeListHead(std.um *self) {
		DeallocateListNode((std.uo *)((IntPtr)self + 8), *(std.un._Node **)self, 1);
	}
    /// <summary>
    /// List node layout: next pointer at 0, previous pointer at 4, ElementPointer value at 8.
    /// </summary>
    internal static std.un._Node **ListNodeNext(std.un._Node *_Pnode) {
		return (std.un._Node **)((IntPtr)_Pnode + 0);
	}
	internal static std.un._Node **ListNodePrev(std.un._Node *_Pnode) {
		return (std.un._Node **)((IntPtr)_Pnode + 4);
	}
	/// <summary>
	/// The allocators here hold no state, so construction just returns the same address; the copy
	/// overload below also ignores its source.
	/// </summary>
	internal static std.ElementAllocator *ConstructElementAllocator(std.ElementAllocator *self) {
		return (std.ElementAllocator *)((IntPtr)self + 0);
	}

	[SpecialName]
	internal static std.ElementAllocator *ConstructElementAllocator(std.ElementAllocator *self, std.ElementAllocator *other) {
		return (std.ElementAllocator *)((IntPtr)self + 0);
	}
	/// <summary>
	/// The count is ignored and the pointer is freed with a single delete.
	/// </summary>
	internal static void DeallocateListNode(std.uo *self, std.un._Node *_Ptr, uint count) {
		delete(_Ptr);
	}
	/// <summary>
	/// Construction passes through two base layers and ends in ConstructListIterator(std.ut*),
	/// which stores the node and binds the iterator to the list.
	/// </summary>
	internal static std.tt *ConstructListIterator(std.tt *self, std.un._Node *_Pnode, std.um *_Plist) {
		ConstructListIterator((std.td *)((IntPtr)self + 0), _Pnode, _Plist);
		return (std.tt *)((IntPtr)self + 0);
	}
	internal static std.ElementPointer *DereferenceListIterator(std.td *self) {
		return ListNodeValue(*(std.un._Node **)((IntPtr)self + 0));
	}
	/// <summary>
	/// Advances by following the next link at offset 0; whether the end leads back to the head
	/// depends only on the list's links, which this method does not check.
	/// </summary>
	internal static std.td *IncrementListIterator(std.td *self) {
		*(std.un._Node **)self = *ListNodeNext(*(std.un._Node **)self);
		return (std.td *)((IntPtr)self + 0);
	}
	[return: MarshalAsAttribute(UnmanagedType.U1)]
	internal static bool ListIteratorsEqual(std.td *self, std.td *_Right) {
		return (*(int *)((IntPtr)self + 0) == *(int *)(IntPtr)_Right ? 1 : 0) != 0;
	}
	/// <summary>
	/// Empties the uint-keyed tree: every node under the root is erased, then the root, the kms
	/// slot and the rightmost link are all pointed back at the head node and the count at offset 8
	/// is set to 0, so the head stays allocated for reuse.
	/// </summary>
	internal static void ClearTree(std.tp *self) {
		EraseSubtree((std.tp *)((IntPtr)self + 0), *Root((std.tp *)((IntPtr)self + 0)));
		*Root((std.tp *)((IntPtr)self + 0)) = *(std.uc._Node **)((IntPtr)self + 4);
		*kms((std.tp *)((IntPtr)self + 0)) = *(std.uc._Node **)((IntPtr)self + 4);
		*Rightmost((std.tp *)((IntPtr)self + 0)) = *(std.uc._Node **)((IntPtr)self + 4);
		*(uint *)((IntPtr)self + 8) = 0;
	}
	/// <summary>
	/// A node whose key compares less than the key sends the walk right; otherwise the node is
	/// remembered and the walk goes left. The result is the first node not less than the key, or
	/// the head node when there is none. Example with root 5, children 3 and 8, and key 6: 5 is
	/// less so go right, 8 is remembered, its nil left child ends the walk, and 8 is returned.
	/// </summary>
	internal static std.uc._Node *LowerBound(std.tp *self, uint *_Keyval) {
		std.uc._Node *_Pnode = *Root((std.tp *)((IntPtr)self + 0));
		std.uc._Node *_Wherenode = *(std.uc._Node **)((IntPtr)self + 4);
		// The descent stops on a node whose nil flag byte is set, not on a null pointer.
		while (*NodeIsNil(_Pnode) == 0) {
			if (kmx((std.KeyComparer *)((IntPtr)self + 0), kmv(_Pnode), _Keyval))
				_Pnode = *NodeRight(_Pnode);
			else {
				_Wherenode = _Pnode;
				_Pnode = *NodeLeft(_Pnode);
			}
		}
		return _Wherenode;
	}
	/// <summary>
	/// Uint-keyed node layout: left at 0, parent at 4, right at 8, key/pointer pair at 12, color
	/// byte at 20, nil flag at 21.
	/// </summary>
	internal static std.uc._Node **NodeLeft(std.uc._Node *_Pnode) {
		return (std.uc._Node **)((IntPtr)_Pnode + 0);
	}
	internal static std.tq *NodeValue(std.uc._Node *_Pnode) {
		return (std.tq *)((IntPtr)_Pnode + 12);
	}
	[SpecialName]
	internal static std.ty *ConstructValueAllocator(std.ty *self, std.ty *other) {
		return (std.ty *)((IntPtr)self + 0);
	}
	internal static void DeallocateTreeNode(std.ur *self, std.uc._Node *_Ptr, uint count) {
		delete(_Ptr);
	}
	/// <summary>
	/// Ends in ConstructTreeIterator(std.ue*, ...), which stores the node and binds the iterator to
	/// the tree.
	/// </summary>
	internal static std.ta *ConstructTreeIterator(std.ta *self, std.uc._Node *_Pnode, std.ud *_Plist) {
		ConstructTreeIterator((std.ue *)((IntPtr)self + 0), _Pnode, _Plist);
		return (std.ta *)((IntPtr)self + 0);
	}
	internal static std.tq *DereferenceTreeIterator(std.ta *self) {
		return NodeValue(*(std.uc._Node **)((IntPtr)self + 0));
	}
	/// <summary>
	/// The default iterator holds a null node until it is assigned.
	/// </summary>
	internal static std.ue *ConstructTreeIterator(std.ue *self) {
		*(std.uc._Node **)self = null;
		return (std.ue *)((IntPtr)self + 0);
	}
	/// <summary>
	/// In-order successor. On a nil-marked node nothing changes. If a right subtree exists, the
	/// result is its minimum; otherwise the walk climbs while it arrives from a right child and
	/// stops at the first ancestor reached from the left. Example with root 5 and children 3 and 8:
	/// from 3 the parent 5 is reached from the left, giving 5; from 5 the right subtree gives 8.
	/// </summary>
	internal static std.ue *IncrementTreeIterator(std.ue *self) {
		std.uc._Node *_Pnode;
		if (*NodeIsNil(*(std.uc._Node **)((IntPtr)self + 0)) != 0) {
		}
		else if (*NodeIsNil(*NodeRight(*(std.uc._Node **)((IntPtr)self + 0))) == 0) {
			*(std.uc._Node **)self = TreeMin(*NodeRight(*(std.uc._Node **)((IntPtr)self + 0)));
		}
		else {
            while (true)
            {
                _Pnode = *NodeParent(*(std.uc._Node**)((IntPtr)self + 0));
                if (!(*NodeIsNil(_Pnode) == 0 && *(std.uc._Node**)((IntPtr)self + 0) == *NodeRight(_Pnode)))
                {
                    break;
                }
                *(std.uc._Node**)self = _Pnode;
            }
			*(std.uc._Node **)self = _Pnode;
		}
		return (std.ue *)((IntPtr)self + 0);
	}
	/// <summary>
	/// Same emptying as the uint-keyed ClearTree, applied to the ElementPointer-keyed tree, with
	/// kng naming the extra head link.
	/// </summary>
	internal static void ClearTree(std.tr *self) {
		EraseSubtree((std.tr *)((IntPtr)self + 0), *Root((std.tr *)((IntPtr)self + 0)));
		*Root((std.tr *)((IntPtr)self + 0)) = *(std.uj._Node **)((IntPtr)self + 4);
		*kng((std.tr *)((IntPtr)self + 0)) = *(std.uj._Node **)((IntPtr)self + 4);
		*Rightmost((std.tr *)((IntPtr)self + 0)) = *(std.uj._Node **)((IntPtr)self + 4);
		*(uint *)((IntPtr)self + 8) = 0;
	}
	/// <summary>
	/// Same descent and head-node fallback as the uint version, but ordered by kkk through the
	/// case_independent_less comparator at offset 0.
	/// </summary>
	internal static std.uj._Node *LowerBound(std.tr *self, std.ElementPointer *_Keyval) {
		std.uj._Node *_Pnode = *Root((std.tr *)((IntPtr)self + 0));
		std.uj._Node *_Wherenode = *(std.uj._Node **)((IntPtr)self + 4);
		while (*NodeIsNil(_Pnode) == 0) {
			if (kkk((case_independent_less *)((IntPtr)self + 0), knj(_Pnode), _Keyval))
				_Pnode = *NodeRight(_Pnode);
			else {
				_Wherenode = _Pnode;
				_Pnode = *NodeLeft(_Pnode);
			}
		}
		return _Wherenode;
	}
	internal static std.uj._Node **NodeLeft(std.uj._Node *_Pnode) {
		return (std.uj._Node **)((IntPtr)_Pnode + 0);
	}
	/// <summary>
	/// ElementPointer-keyed node layout: links at 0, 4 and 8, value at 12, color at 44, nil flag at
	/// 45, so the value takes 32 bytes.
	/// </summary>
	internal static std.ts *NodeValue(std.uj._Node *_Pnode) {
		return (std.ts *)((IntPtr)_Pnode + 12);
	}
	[SpecialName]
	internal static std.uf *ConstructValueAllocator(std.uf *self, std.uf *other) {
		return (std.uf *)((IntPtr)self + 0);
	}
	internal static void DeallocateTreeNode(std.us *self, std.uj._Node *_Ptr, uint count) {
		delete(_Ptr);
	}
	internal static std.tc *ConstructTreeIterator(std.tc *self, std.uj._Node *_Pnode, std.uk *_Plist) {
		ConstructTreeIterator((std.ul *)((IntPtr)self + 0), _Pnode, _Plist);
		return (std.tc *)((IntPtr)self + 0);
	}
	internal static std.ts *DereferenceTreeIterator(std.tc *self) {
		return NodeValue(*(std.uj._Node **)((IntPtr)self + 0));
	}
	/// <summary>
	/// Same successor walk as the uint-keyed version, over the other node layout.
	/// </summary>
	internal static std.ul *IncrementTreeIterator(std.ul *self) {
		std.uj._Node *_Pnode;
		if (*NodeIsNil(*(std.uj._Node **)((IntPtr)self + 0)) != 0) {
		}
		else if (*NodeIsNil(*NodeRight(*(std.uj._Node **)((IntPtr)self + 0))) == 0) {
			*(std.uj._Node **)self = TreeMin(*NodeRight(*(std.uj._Node **)((IntPtr)self + 0)));
		}
		else {
            while (true)
            {
                _Pnode = *NodeParent(*(std.uj._Node**)((IntPtr)self + 0));
                if (!(*NodeIsNil(_Pnode) == 0 && *(std.uj._Node**)((IntPtr)self + 0) == *NodeRight(_Pnode)))
                {
                    break;
                }
                *(std.uj._Node**)self = _Pnode;
            }
			*(std.uj._Node **)self = _Pnode;
		}
		return (std.ul *)((IntPtr)self + 0);
	}
	internal static std.ElementPointer *ListNodeValue(std.un._Node *_Pnode) {
		return (std.ElementPointer *)((IntPtr)_Pnode + 8);
	}
	/// <summary>
	/// The list keeps two stateless allocators in single bytes at offsets 8 and 9, and both are
	/// built from the same source allocator.
	/// </summary>
	internal static std.un *ConstructListValue(std.un *self, std.ElementAllocator *_Al) {
		ConstructNodeAllocator((std.uo *)((IntPtr)self + 8), _Al);
		ConstructElementAllocator((std.ElementAllocator *)((IntPtr)self + 9), _Al);
		return (std.un *)((IntPtr)self + 0);
	}
	internal static std.un._Node *AllocateListNodes(std.uo *self, uint _Count) {
		return kqz(_Count, 0);
	}
	internal static std.td *ConstructListIterator(std.td *self, std.un._Node *_Pnode, std.um *_Plist) {
		ConstructListIterator((std.ut *)((IntPtr)self + 0), _Pnode, _Plist);
		return (std.td *)((IntPtr)self + 0);
	}
	internal static std.un._Node *ListIteratorNode(std.ut *self) {
		return *(std.un._Node **)self;
	}
	/// <summary>
	/// Frees a subtree without parent links: each pass recurses into the right child, then destroys
	/// and frees the current node and continues with the left child saved beforehand, because the
	/// node's memory is gone after DeallocateTreeNode.
	/// </summary>
	internal static void EraseSubtree(std.tp *self, std.uc._Node *_Rootnode) {
		while(*NodeIsNil(_Rootnode) == 0) {
			EraseSubtree((std.tp *)((IntPtr)self + 0), *NodeRight(_Rootnode));
			std.uc._Node *_Leftnode = *NodeLeft(_Rootnode);
			// The value is destroyed before the node is freed, so it is never read from released
			// memory. For this tree DestroyObject is empty, so the AlarmRuntimeObject pointers are
			// dropped without releasing what they point to.
			DestroyValue((std.ty *)((IntPtr)self + 13), AddressOf(NodeValue(_Rootnode)));
			DeallocateTreeNode((std.ur *)((IntPtr)self + 12), _Rootnode, 1);
			_Rootnode = _Leftnode;
		}
	}

	/// <summary>
	/// Left rotation: the right child takes _Wherenode's place and its left subtree becomes
	/// _Wherenode's right subtree. Parent links are fixed on every moved node, and the head's root
	/// link is rewritten when _Wherenode was the root, so the in-order sequence is unchanged.
	/// </summary>
	internal static void RotateLeft(std.tp *self, std.uc._Node *_Wherenode) {
		std.uc._Node *_Pnode = *NodeRight(_Wherenode);
		*NodeRight(_Wherenode) = *NodeLeft(_Pnode);
		// A nil-marked child gets no parent update.
		if (*NodeIsNil(*NodeLeft(_Pnode)) == 0)
			*NodeParent(*NodeLeft(_Pnode)) = _Wherenode;
		*NodeParent(_Pnode) = *NodeParent(_Wherenode);
		if (_Wherenode == *Root((std.tp *)((IntPtr)self + 0)))
			*Root((std.tp *)((IntPtr)self + 0)) = _Pnode;
		else if (_Wherenode == *NodeLeft(*NodeParent(_Wherenode)))
			*NodeLeft(*NodeParent(_Wherenode)) = _Pnode;
		else
			*NodeRight(*NodeParent(_Wherenode)) = _Pnode;
		*NodeLeft(_Pnode) = _Wherenode;
		*NodeParent(_Wherenode) = _Pnode;
	}
	/// <summary>
	/// Rightmost and Root are the head node's right and parent links, so writing through them
	/// changes the head node directly.
	/// </summary>
	internal static std.uc._Node **Rightmost(std.tp *self) {
		return NodeRight(*(std.uc._Node **)((IntPtr)self + 4));
	}
	internal static std.uc._Node **Root(std.tp *self) {
		return NodeParent(*(std.uc._Node **)((IntPtr)self + 4));
	}
	/// <summary>
	/// Mirror of RotateLeft: the left child rises and its right subtree moves under _Wherenode's
	/// left.
	/// </summary>
	internal static void RotateRight(std.tp *self, std.uc._Node *_Wherenode) {
		std.uc._Node *_Pnode = *NodeLeft(_Wherenode);
		*NodeLeft(_Wherenode) = *NodeRight(_Pnode);
		if (*NodeIsNil(*NodeRight(_Pnode)) == 0)
			*NodeParent(*NodeRight(_Pnode)) = _Wherenode;
		*NodeParent(_Pnode) = *NodeParent(_Wherenode);
		if (_Wherenode == *Root((std.tp *)((IntPtr)self + 0)))
			*Root((std.tp *)((IntPtr)self + 0)) = _Pnode;
		else if (_Wherenode == *NodeRight(*NodeParent(_Wherenode)))
			*NodeRight(*NodeParent(_Wherenode)) = _Pnode;
		else
			*NodeLeft(*NodeParent(_Wherenode)) = _Pnode;
		*NodeRight(_Pnode) = _Wherenode;
		*NodeParent(_Wherenode) = _Pnode;
	}
	internal static sbyte *NodeColor(std.uc._Node *_Pnode) {
		return (sbyte *)((IntPtr)_Pnode + 20);
	}
	internal static sbyte *NodeIsNil(std.uc._Node *_Pnode) {
		return (sbyte *)((IntPtr)_Pnode + 21);
	}
	internal static std.uc._Node **NodeParent(std.uc._Node *_Pnode) {
		return (std.uc._Node **)((IntPtr)_Pnode + 4);
	}
	internal static std.uc._Node **NodeRight(std.uc._Node *_Pnode) {
		return (std.uc._Node **)((IntPtr)_Pnode + 8);
	}
	/// <summary>
	/// Follows right links until the right child is nil-marked. The argument's own right link is
	/// read first, so it must be a real node.
	/// </summary>
	internal static std.uc._Node *TreeMax(std.uc._Node *_Pnode) {
		while(*NodeIsNil(*NodeRight(_Pnode)) == 0)
			_Pnode = *NodeRight(_Pnode);
		return _Pnode;
	}
	internal static std.uc._Node *TreeMin(std.uc._Node *_Pnode) {
		while(*NodeIsNil(*NodeLeft(_Pnode)) == 0)
			_Pnode = *NodeLeft(_Pnode);
		return _Pnode;
	}
	/// <summary>
	/// Builds the comparator at offset 0 and the node and value allocators in single bytes at 12
	/// and 13. The comparator constructors only return self, so nothing of _Parg is stored.
	/// </summary>
	internal static std.uc *ConstructTreeValue(std.uc *self, std.KeyComparer *_Parg, std.ty *_Al) {
		ConstructComparator((std.uz *)((IntPtr)self + 0), *_Parg);
		ConstructNodeAllocator((std.ur *)((IntPtr)self + 12), _Al);
		ConstructValueAllocator((std.ty *)((IntPtr)self + 13), _Al);
		return (std.uc *)((IntPtr)self + 0);
	}
	internal static std.uc._Node *AllocateTreeNodes(std.ur *self, uint _Count) {
		return krb(_Count, 0);
	}
	/// <summary>
	/// Stores the node at offset 0 and binds the iterator to the container through its base part at
	/// the same address.
	/// </summary>
	internal static std.ue *ConstructTreeIterator(std.ue *self, std.uc._Node *_Pnode, std.ud *_Plist) {
		*(std.uc._Node **)self = _Pnode;
		BindIteratorContainer((std._Iterator_base0 *)((IntPtr)self + 0), _Plist);
		return (std.ue *)((IntPtr)self + 0);
	}
	/// <summary>
	/// Same erase order as the uint-keyed EraseSubtree. Here DestroyValue reaches DestroyAndDelete
	/// with flag 0, so the value's ElementPointer is destructed while its memory stays in the node
	/// freed just after.
	/// </summary>
	internal static void EraseSubtree(std.tr *self, std.uj._Node *_Rootnode) {
		while(*NodeIsNil(_Rootnode) == 0) {
			EraseSubtree((std.tr *)((IntPtr)self + 0), *NodeRight(_Rootnode));
			std.uj._Node *_Leftnode = *NodeLeft(_Rootnode);
			DestroyValue((std.uf *)((IntPtr)self + 13), AddressOf(NodeValue(_Rootnode)));
			DeallocateTreeNode((std.us *)((IntPtr)self + 12), _Rootnode, 1);
			_Rootnode = _Leftnode;
		}
	}

	internal static void RotateLeft(std.tr *self, std.uj._Node *_Wherenode) {
		std.uj._Node *_Pnode = *NodeRight(_Wherenode);
		*NodeRight(_Wherenode) = *NodeLeft(_Pnode);
		if (*NodeIsNil(*NodeLeft(_Pnode)) == 0)
			*NodeParent(*NodeLeft(_Pnode)) = _Wherenode;
		*NodeParent(_Pnode) = *NodeParent(_Wherenode);
		if (_Wherenode == *Root((std.tr *)((IntPtr)self + 0)))
			*Root((std.tr *)((IntPtr)self + 0)) = _Pnode;
		else if (_Wherenode == *NodeLeft(*NodeParent(_Wherenode)))
			*NodeLeft(*NodeParent(_Wherenode)) = _Pnode;
		else
			*NodeRight(*NodeParent(_Wherenode)) = _Pnode;
		*NodeLeft(_Pnode) = _Wherenode;
		*NodeParent(_Wherenode) = _Pnode;
	}
	internal static std.uj._Node **Rightmost(std.tr *self) {
		return NodeRight(*(std.uj._Node **)((IntPtr)self + 4));
	}
	internal static std.uj._Node **Root(std.tr *self) {
		return NodeParent(*(std.uj._Node **)((IntPtr)self + 4));
	}
	internal static void RotateRight(std.tr *self, std.uj._Node *_Wherenode) {
		std.uj._Node *_Pnode = *NodeLeft(_Wherenode);
		*NodeLeft(_Wherenode) = *NodeRight(_Pnode);
		if (*NodeIsNil(*NodeRight(_Pnode)) == 0)
			*NodeParent(*NodeRight(_Pnode)) = _Wherenode;
		*NodeParent(_Pnode) = *NodeParent(_Wherenode);
		if (_Wherenode == *Root((std.tr *)((IntPtr)self + 0)))
			*Root((std.tr *)((IntPtr)self + 0)) = _Pnode;
		else if (_Wherenode == *NodeRight(*NodeParent(_Wherenode)))
			*NodeRight(*NodeParent(_Wherenode)) = _Pnode;
		else
			*NodeLeft(*NodeParent(_Wherenode)) = _Pnode;
		*NodeRight(_Pnode) = _Wherenode;
		*NodeParent(_Wherenode) = _Pnode;
	}
	internal static sbyte *NodeColor(std.uj._Node *_Pnode) {
		return (sbyte *)((IntPtr)_Pnode + 44);
	}
	internal static sbyte *NodeIsNil(std.uj._Node *_Pnode) {
		return (sbyte *)((IntPtr)_Pnode + 45);
	}
	internal static std.uj._Node **NodeParent(std.uj._Node *_Pnode) {
		return (std.uj._Node **)((IntPtr)_Pnode + 4);
	}
	internal static std.uj._Node **NodeRight(std.uj._Node *_Pnode) {
		return (std.uj._Node **)((IntPtr)_Pnode + 8);
	}
	internal static std.uj._Node *TreeMax(std.uj._Node *_Pnode) {
		while(*NodeIsNil(*NodeRight(_Pnode)) == 0)
			_Pnode = *NodeRight(_Pnode);
		return _Pnode;
	}
	internal static std.uj._Node *TreeMin(std.uj._Node *_Pnode) {
		while(*NodeIsNil(*NodeLeft(_Pnode)) == 0)
			_Pnode = *NodeLeft(_Pnode);
		return _Pnode;
	}
	internal static std.uj *ConstructTreeValue(std.uj *self, case_independent_less *_Parg, std.uf *_Al) {
		ConstructComparator((std.va *)((IntPtr)self + 0), *_Parg);
		ConstructNodeAllocator((std.us *)((IntPtr)self + 12), _Al);
		ConstructValueAllocator((std.uf *)((IntPtr)self + 13), _Al);
		return (std.uj *)((IntPtr)self + 0);
	}
	internal static std.uj._Node *AllocateTreeNodes(std.us *self, uint _Count) {
		return krd(_Count, 0);
	}
	internal static std.ul *ConstructTreeIterator(std.ul *self, std.uj._Node *_Pnode, std.uk *_Plist) {
		*(std.uj._Node **)self = _Pnode;
		BindIteratorContainer((std._Iterator_base0 *)((IntPtr)self + 0), _Plist);
		return (std.ul *)((IntPtr)self + 0);
	}
	/// <summary>
	/// The list's limit is taken from its element allocator at offset 9.
	/// </summary>
	internal static uint ListMaxSize(std.tn *self) {
		return ElementAllocatorMaxSize((std.ElementAllocator *)((IntPtr)self + 9));
	}
	internal static std.ut *ConstructListIterator(std.ut *self, std.un._Node *_Pnode, std.um *_Plist) {
		*(std.un._Node **)self = _Pnode;
		BindIteratorContainer((std._Iterator_base0 *)((IntPtr)self + 0), _Plist);
		return (std.ut *)((IntPtr)self + 0);
	}
	internal static std.uz *ConstructComparator(std.uz *self, std.KeyComparer _Parg) {
		return (std.uz *)((IntPtr)self + 0);
	}
	internal static std.va *ConstructComparator(std.va *self, case_independent_less _Parg) {
		return (std.va *)((IntPtr)self + 0);
	}
	/// <summary>
	/// The positive constant always passes the 0 &lt; count test, so 153391689 is returned; a zero
	/// constant would give 1.
	/// </summary>
	internal static uint ElementAllocatorMaxSize(std.ElementAllocator *self) {
		uint _Count = 153391689;
		return (uint)(0 < _Count ? _Count : 1);
	}
	/// <summary>
	/// Builds the pair in place. Key and pointer are copied by value, so the pair refers to the
	/// same AlarmRuntimeObject as the caller.
	/// </summary>
	internal static std.tq *ConstructAlarmPair(std.tq *self, uint *_Val1, JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **_Val2) {
		ConstructAlarmPairBase((std.vd *)((IntPtr)self + 0), Forward(_Val1), Forward(_Val2));
		return (std.tq *)((IntPtr)self + 0);
	}
	/// <summary>
	/// krv builds a node from the pair and kre links it with false as its last argument; result
	/// receives the iterator/bool pair that kre produces.
	/// </summary>
	internal static std.vb *InsertAlarmPair(std.tp *self, std.vb *result, std.tq *_Val) {
		kre((std.tp *)((IntPtr)self + 0), result, krv((std.ud *)((IntPtr)self + 0), Forward(_Val)), false);
		return result;
	}
	/// <summary>
	/// For list nodes the path AllocatorDestroy → DestroyObject → DestroyAndDelete with flag 0 runs
	/// jqi on the value at offset 8 without freeing the node.
	/// </summary>
	internal static void DestroyValue(std.uo *_Alval, std.un._Node *_Pdest) {
		AllocatorDestroy(_Alval, _Pdest);
	}
	/// <summary>
	/// The pair's key is the uint at offset 0, and the AlarmRuntimeObject pointer follows at 4.
	/// </summary>
	internal static uint *AlarmPairKey(std.tq *_Val) {
		return (uint *)((IntPtr)_Val + 0);
	}
	internal static std.ElementPointer *TagEntryKey(std.ts *_Val) {
		return (std.ElementPointer *)((IntPtr)_Val + 0);
	}
	internal static std.tq *AddressOf(std.tq *_Val) {
		return (std.tq *)((IntPtr)_Val + 0);
	}
	internal static void DestroyValue(std.ty *_Alval, std.tq *_Pdest) {
		AllocatorDestroy(_Alval, _Pdest);
	}
	internal static std.ub *ConstructIteratorPair(std.ub *self, std.sz *_Val1, std.sz *_Val2) {
		ksb((std.ve *)((IntPtr)self + 0), Forward(_Val1), Forward(_Val2));
		return (std.ub *)((IntPtr)self + 0);
	}
	internal static std.ts *AddressOf(std.ts *_Val) {
		return (std.ts *)((IntPtr)_Val + 0);
	}
	internal static void DestroyValue(std.uf *_Alval, std.ts *_Pdest) {
		AllocatorDestroy(_Alval, _Pdest);
	}
	internal static std.ui *ConstructIteratorPair(std.ui *self, std.tb *_Val1, std.tb *_Val2) {
		ksd((std.vf *)((IntPtr)self + 0), Forward(_Val1), Forward(_Val2));
		return (std.ui *)((IntPtr)self + 0);
	}
	internal static std.ElementPointer *AddressOf(std.ElementPointer *_Val) {
		return (std.ElementPointer *)((IntPtr)_Val + 0);
	}
	internal static void ConstructValue(std.ElementAllocator *_Alval, std.ElementPointer *_Pdest, std.ElementPointer *_Src) {
		AllocatorConstruct(_Alval, _Pdest, Forward(_Src));
	}
	internal static std.uo *ConstructNodeAllocator(std.uo *self, std.ElementAllocator *other) {
		return (std.uo *)((IntPtr)self + 0);
	}
	internal static std.ur *ConstructNodeAllocator(std.ur *self, std.ty *other) {
		return (std.ur *)((IntPtr)self + 0);
	}
	internal static std.us *ConstructNodeAllocator(std.us *self, std.uf *other) {
		return (std.us *)((IntPtr)self + 0);
	}
	/// <summary>
	/// Each AllocatorDestroy overload ignores its allocator and calls DestroyObject directly.
	/// </summary>
	internal static void AllocatorDestroy(std.ty *self, std.tq *_Ptr) {
		DestroyObject(_Ptr);
	}
	internal static void AllocatorDestroy(std.uf *self, std.ts *_Ptr) {
		DestroyObject(_Ptr);
	}
	internal static void AllocatorConstruct(std.ElementAllocator *self, std.ElementPointer *_Ptr, std.ElementPointer *_Val) {
		ksi(_Ptr, _Val);
	}
	internal static void AllocatorDestroy(std.uo *self, std.un._Node *_Ptr) {
		DestroyObject(_Ptr);
	}
	/// <summary>
	/// From the head node this wraps to the rightmost node; see DecrementTreeIterator(std.ue*).
	/// </summary>
	internal static std.sz *DecrementTreeIterator(std.sz *self) {
		DecrementTreeIterator((std.ta *)((IntPtr)self + 0));
		return (std.sz *)((IntPtr)self + 0);
	}
	/// <summary>
	/// Move only returns its argument, so this method and ConstructInsertResultFrom pass kro and
	/// ksu the same pointers.
	/// </summary>
	internal static std.vb *ConstructInsertResult(std.vb *self, std.sz *_Val1, bool *_Val2) {
		kro((std.vc *)((IntPtr)self + 0), Move(_Val1), Move(_Val2));
		return (std.vb *)((IntPtr)self + 0);
	}
	/// <summary>
	/// The tree's size limit comes from the value allocator at offset 13.
	/// </summary>
	internal static uint TreeMaxSize(std.tp *self) {
		return ValueAllocatorMaxSize((std.ty *)((IntPtr)self + 13));
	}
	internal static std.ta *DecrementTreeIterator(std.ta *self) {
		DecrementTreeIterator((std.ue *)((IntPtr)self + 0));
		return (std.ta *)((IntPtr)self + 0);
	}
	/// <summary>
	/// Fixed at 0x1fffffff (536870911); the guard never changes this constant.
	/// </summary>
	internal static uint ValueAllocatorMaxSize(std.ty *self) {
		uint _Count = (uint)(0x1fffffff);
		return (uint)(0 < _Count ? _Count : 1);
	}
	/// <summary>
	/// In-order predecessor. On the nil-marked head it moves to the head's right link, the
	/// rightmost node, so decrementing end gives the last element. With a left subtree the result
	/// is that subtree's maximum; otherwise the walk climbs while it arrives from a left child.
	/// </summary>
	internal static std.ue *DecrementTreeIterator(std.ue *self) {
		std.uc._Node *_Pnode;
		if (*NodeIsNil(*(std.uc._Node **)((IntPtr)self + 0)) != 0)
			*(void **)((IntPtr)self + 0) = *NodeRight(*(std.uc._Node **)((IntPtr)self + 0));
		else if (*NodeIsNil(*NodeLeft(*(std.uc._Node **)((IntPtr)self + 0))) == 0)
			*(void **)((IntPtr)self + 0) = TreeMax(*NodeLeft(*(std.uc._Node **)((IntPtr)self + 0)));
		else {
			// _Pnode is assigned inside the loop condition, which is always evaluated at least
			// once, so it holds the last parent read when the loop ends.
			while(*NodeIsNil(_Pnode = *NodeParent(*(std.uc._Node **)((IntPtr)self + 0))) == 0 && *(void **)((IntPtr)self + 0) == *NodeLeft(_Pnode))
				*(void **)((IntPtr)self + 0) = _Pnode;
			// The final move happens only when the current node is not nil-marked. Example with
			// root 5 and right child 8 that has no left child: from 8 the parent 5 is not reached
			// from the left, so the loop ends at once and the iterator moves to 5.
			if (*NodeIsNil(*(std.uc._Node **)((IntPtr)self + 0)) == 0)
				*(void **)((IntPtr)self + 0) = _Pnode;
		}
		return (std.ue *)((IntPtr)self + 0);
	}
	/// <summary>
	/// The Forward, Move and Identity overloads all return their argument unchanged and add no
	/// copying or ownership transfer.
	/// </summary>
	internal static uint *Forward(uint *_Arg) {
		return _Arg;
	}
	internal static JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **Forward(JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **_Arg) {
		return _Arg;
	}
	/// <summary>
	/// Writes the key at offset 0 and the object pointer at offset 4, matching AlarmPairKey.
	/// </summary>
	internal static std.vd *ConstructAlarmPairBase(std.vd *self, uint *_Val1, JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **_Val2) {
		*(uint *)self = *Forward(_Val1);
		*(JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **)((IntPtr)self + 4) = *Forward(_Val2);
		return (std.vd *)((IntPtr)self + 0);
	}
	internal static std.tq *Forward(std.tq *_Arg) {
		return _Arg;
	}
	internal static std.sz *Forward(std.sz *_Arg) {
		return _Arg;
	}
	internal static std.tb *Forward(std.tb *_Arg) {
		return _Arg;
	}
	internal static std.ElementPointer *Forward(std.ElementPointer *_Arg) {
		return _Arg;
	}
	internal static std.vb *ConstructInsertResultFrom(std.vb *self, std.sz *_Val1, bool *_Val2) {
		ksu((std.vc *)((IntPtr)self + 0), Forward(_Val1), Forward(_Val2));
		return (std.vb *)((IntPtr)self + 0);
	}
	/// <summary>
	/// The uint/pointer pair needs no teardown, so the referenced AlarmRuntimeObject is not
	/// released here.
	/// </summary>
	internal static void DestroyObject(std.tq *_Ptr) {
	}
	/// <summary>
	/// Flag 0 destructs without delete. The node memory is freed separately by DeallocateTreeNode
	/// or DeallocateListNode, so passing 1 here would free it twice.
	/// </summary>
	internal static void DestroyObject(std.ts *_Ptr) {
		DestroyAndDelete(_Ptr, 0);
	}
	internal static void DestroyObject(std.un._Node *_Ptr) {
		DestroyAndDelete(_Ptr, 0);
	}
	internal static std.sz *Move(std.sz *_Arg) {
		return _Arg;
	}
	internal static bool *Move(bool *_Arg) {
		return _Arg;
	}
	/// <summary>
	/// Runs the destructor chain, which ends in jqi on the ElementPointer at offset 0, and deletes
	/// self only when bit 0 of _Flags is set; self is returned either way.
	/// </summary>
	internal static void *DestroyAndDelete(std.ts *self, uint _Flags) {
		Destruct((std.ts *)((IntPtr)self + 0));
		if ((_Flags & 1) != 0)
			delete(self);
		return (void *)((IntPtr)self + 0);
	}
	/// <summary>
	/// Same pattern for list nodes, with the ElementPointer at offset 8.
	/// </summary>
	internal static void *DestroyAndDelete(std.un._Node *self, uint _Flags) {
		Destruct((std.un._Node *)((IntPtr)self + 0));
		if ((_Flags & 1) != 0)
			delete(self);
		return (void *)((IntPtr)self + 0);
	}
	internal static void Destruct(std.ts *self) {
		Destruct((std.vg *)((IntPtr)self + 0));
	}
	internal static void Destruct(std.un._Node *self) {
		jqi((std.ElementPointer *)((IntPtr)self + 8));
	}
	internal static void Destruct(std.vg *self) {
		jqi((std.ElementPointer *)((IntPtr)self + 0));
	}
	/// <summary>
	/// Allocates one node, points its left, parent and right links at the head pointer currently at
	/// offset 4, and writes 0 to its color and nil bytes.
	/// </summary>
	internal static std.uc._Node *BuyHeadNode(std.ud *self) {
		std.uc._Node *_Pnode = AllocateTreeNodes((std.ur *)((IntPtr)self + 12), 1);
		*NodeLeft(_Pnode) = *(std.uc._Node **)((IntPtr)self + 4);
		*NodeParent(_Pnode) = *(std.uc._Node **)((IntPtr)self + 4);
		*NodeRight(_Pnode) = *(std.uc._Node **)((IntPtr)self + 4);
		*NodeColor(_Pnode) = 0;
		*NodeIsNil(_Pnode) = 0;
		return _Pnode;
	}
	internal static void ConstructValue(std.ty *_Alval, std.tq *_Pdest, std.tq *_Src) {
		ksv(_Alval, _Pdest, Forward(_Src));
	}
	internal static bool *Forward(bool *_Arg) {
		return _Arg;
	}
	/// <summary>
	/// Copies the key and the pointer from _Right. The AlarmRuntimeObject itself is not duplicated,
	/// so both pairs refer to the same object.
	/// </summary>
	internal static std.tq *CopyAlarmPair(std.tq *self, std.tq *_Right) {
		CopyConstructAlarmPairBase((std.vd *)((IntPtr)self + 0), Move((uint *)((IntPtr)_Right + 0)), Forward((JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **)((IntPtr)_Right + 4)));
		return (std.tq *)((IntPtr)self + 0);
	}
	internal static std.vd *CopyConstructAlarmPairBase(std.vd *self, uint *_Val1, JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **_Val2) {
		*(uint *)self = *Identity(_Val1);
		*(JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **)((IntPtr)self + 4) = *Identity(_Val2);
		return (std.vd *)((IntPtr)self + 0);
	}
	internal static uint *Move(uint *_Arg) {
		return _Arg;
	}
	internal static uint *Identity(uint *_Arg) {
		return _Arg;
	}
	internal static JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **Identity(JaldeMex.Alarm.DB.Server.AlarmRuntimeObject **_Arg) {
		return _Arg;
	}
	/// <summary>
	/// GCHandle.Alloc with the default type keeps t reachable until the handle is freed; the handle
	/// value is stored as an int in the first 4 bytes of the slot.
	/// </summary>
	internal static wl *ConstructTaskQueueHandle(wl *dlistTaskQueueHandle, Torleren.PelnoVik.Kernel.KernelTaskQueue t) {
		*(int *)dlistTaskQueueHandle = (int)(IntPtr)GCHandle.Alloc(t);
		return (wl *)((IntPtr)dlistTaskQueueHandle + 0);
	}

    /// <summary>
    /// Frees the handle and zeroes the slot. A zeroed slot names no handle, so Assign and Get need
    /// a new Construct first.
    /// </summary>
    [DebuggerStepThrough, SecurityCritical]
	internal static void FreeTaskQueueHandle(wl *dlistTaskQueueHandle) {
		((GCHandle)new IntPtr(*(int *)dlistTaskQueueHandle)).Free();
		*(int *)dlistTaskQueueHandle = 0;
	}
	/// <summary>
	/// Retargets the existing handle to t instead of allocating another; the slot keeps its value
	/// and the previous queue is no longer held through it.
	/// </summary>
	[SecurityCritical, DebuggerStepThrough]
	internal static wl *AssignTaskQueueHandle(wl *handle, Torleren.PelnoVik.Kernel.KernelTaskQueue t) {
		wl *retRVal;
		GCHandle target = (GCHandle)new IntPtr(*(int *)handle);
		target.Target = t;
		retRVal = (wl *)((IntPtr)handle + 0);
		return retRVal;
	}

	/// <summary>
	/// Reads the handle's Target and casts it to KernelTaskQueue.
	/// </summary>
	[SecuritySafeCritical]
	internal static Torleren.PelnoVik.Kernel.KernelTaskQueue GetTaskQueue(wl *handle) {
		Torleren.PelnoVik.Kernel.KernelTaskQueue retRVal;
		retRVal = (Torleren.PelnoVik.Kernel.KernelTaskQueue)((GCHandle)new IntPtr(*(int *)handle)).Target;
		return retRVal;
	}
	
    /// <summary>
    /// Runs once per saved alarm and shows dnp * 100 / dno as progress, so dno must first be set to
    /// a nonzero total through SetRestoreAlarmCount; with 200 alarms the 50th call shows 25.
    /// Returns true in every case, so a null tag, a null block or an unknown alarm is not reported.
    /// </summary>
    [return: MarshalAsAttribute(UnmanagedType.U1)]
	internal static bool RestoreAlarmState(sbyte *alarmTag, SCAN_ALARM_CALLBACK_BLOCK *alarmSaveBlock) {
		Module1.dnp++;
		Module1.DspGasVerbose((short)(Module1.dnp * 100u / Module1.dno));
		if (alarmTag != null && alarmSaveBlock != null) {
			ALMRUNTIME *alarm = Module1.AlmMapGetRTByName(alarmTag);
			if (alarm != null) {
				// kwo receives the alarm and the whole save block before any state bits are
				// compared.
				Module1.kwo(alarm, alarmSaveBlock);
				// The block's first field points at the common save record; when it is null only
				// the kwo step above has run.
				SAVE_COMMON *save = *(SAVE_COMMON **)((IntPtr)alarmSaveBlock + 0);
				if (save != null) {
					// The int at offset 0 is multiplied by 10,000,000 and the int at 4 by 10,000,
					// then a fixed offset is added. Example: 2 and 250 give 22500000 +
					// 116444736000000000 = 116444736022500000.
					long stateMachineTime = *(int *)((IntPtr)save + 0) * 10000000L + *(int *)((IntPtr)save + 4) * 10000L + 
						116444736000000000L;
					// Each block compares one group of flag bits in the saved word at offset 8
					// with the alarm's word at offset 26 and acts only on a difference, so a state
					// the alarm already holds triggers nothing. A set 512 bit in the save disables
					// the alarm and a clear one enables it.
					if ((*(short *)((IntPtr)save + 8) & 512) != (*(short *)((IntPtr)alarm + 26) & 512)) {
						if ((*(short *)((IntPtr)save + 8) & 512) != 0)
							Module1.AlmDisable(alarm, stateMachineTime, 0);
						else
							Module1.AlmEnable(alarm, stateMachineTime, 0);
					}
					// Mask 2063 covers bits 0–3 and 11. Any difference there passes the whole
					// saved word to kid and then calls kie with 192.
					if ((*(short *)((IntPtr)save + 8) & 2063) != (*(short *)((IntPtr)alarm + 26) & 2063)) {
						Module1.kid(alarm, *(short *)((IntPtr)save + 8), stateMachineTime);
						Module1.kie(alarm, stateMachineTime, 192u);
					}
					// A set 256 bit in the save creates an UNACK transition for the id at alarm
					// offset 76; a clear bit acknowledges the alarm.
					if ((*(short *)((IntPtr)save + 8) & 256) != (*(short *)((IntPtr)alarm + 26) & 256)) {
						if ((*(short *)((IntPtr)save + 8) & 256) != 0)
							AlarmTransition.CreateTransition((uint)*(int *)((IntPtr)alarm + 76), _ALARM_ACTION.ALARM_ACTION_UNACK, stateMachineTime);
						else
							Module1.AlmAck(alarm, stateMachineTime, 0);
					}
				}
			}
		}
		return true;
	}
	/// <summary>
	/// Sets the denominator for RestoreAlarmState's progress value; dnp is not reset here.
	/// </summary>
	internal static void SetRestoreAlarmCount(uint count) {
		Module1.dno = count;
	}
	/// <summary>
	/// Only VerifyAreaIds contributes to the sum.
	/// </summary>
	internal static short VerifyAreas() {
		short result = 0;
		result = (short)((int)result + Module1.VerifyAreaIds());
		return result;
	}
	/// <summary>
	/// Walks area indices 0 through 255. An index with no id from GetAreaIdByIndex falls back to
	/// FindChildAreaId under parent 0, and each index still without an id lowers the result by one.
	/// Example: if only indices 10 and 11 find no id either way, the result is -2 plus whatever kww
	/// added.
	/// </summary>
	internal static short VerifyAreaIds() {
		short areaIndex;
		uint areaId = 0;
		short result = 0;
		areaIndex = 0;
		while ((int)areaIndex <= 255) {
			areaId = Module1.GetAreaIdByIndex((ushort)areaIndex);
			if (areaId == 0u) {
				areaId = Module1.FindChildAreaId(0u, (ushort)areaIndex);
				// kww runs only for index 0, and only when the fallback lookup found an id; its
				// value is added to the result.
				if (areaIndex == 0 && areaId != 0u)
					result = (short)((int)result + Module1.kww(areaId));
			}
			result = (short)((int)result - ((areaId == 0u) ? 1 : 0));
			areaIndex = (short)((int)areaIndex + 1);
		}
		return result;
	}
	/// <summary>
	/// Fills _Ptr through kxo with the node pointer at offset 0 of the container and the container
	/// itself, then returns _Ptr.
	/// </summary>
	internal static std.ya *ListBegin(std.xw *self, std.ya *_Ptr) {
		kxo(_Ptr, *(std.yc._Node **)self, (std.yb *)((IntPtr)self + 0));
		return _Ptr;
	}
	internal static void DestroyContainer(std.xw *self) {
		kxg(self);
	}
	/// <summary>
	/// Releases only the node at offset 0, through kxm with the allocator at offset 8 and a count
	/// of 1.
	/// </summary>
	internal static void FreeListHead(std.yb *self) {
		kxm((std.yd *)((IntPtr)self + 8), *(std.yc._Node **)self, 1);
	}
	/// <summary>
	/// Stateless allocator base, so construction returns the same address.
	/// </summary>
	internal static std.AllocatorBase *ConstructAllocatorBase(std.AllocatorBase *self) {
		return (std.AllocatorBase *)((IntPtr)self + 0);
	}
}
