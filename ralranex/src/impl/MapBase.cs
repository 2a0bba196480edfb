/*
 * Implements a sorted map from uint keys to VCDObject values as a circular doubly linked list with
 * a sentinel head, together with an iterator and an enumerator over it. MapBase keeps the nodes in
 * the order of the inherited comp delegate. Lookups and inserts walk from the front, so both take
 * linear time. Inserting puts a new node just before the first node whose key does not precede it.
 * Erasing unlinks the node, lowers the count and passes the node's pair to the inherited
 * unmake_value. The small static classes each reset a caller's variable to zero or null.
 */
namespace cliext.impl
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.VisualC.StlClr;
    using Microsoft.VisualC.StlClr.Generic;

    /// <summary>
    /// A node of the map: a circular chain kept in key order, closed by a head node that holds no
    /// value, so next_node of the last node and prev_node of the first one is the head.
    /// </summary>
    internal class TreeNode : INode<GenericPair<uint, ralranex.VCDObject>>
    {
        /// <summary>
        /// A fresh node points at itself in both directions, so a lone head is an empty map.
        /// </summary>
        internal TreeNode _Next, _Prev;
        internal readonly bool _Head;

        internal TreeNode(bool head)
        {
            _Head = head;
            _Next = _Prev = this;
        }

        /// <summary>
        /// The head never gets a value, so reading it gives null.
        /// </summary>
        public GenericPair<uint, ralranex.VCDObject> _Value { get; set; }

        public bool is_head() => _Head;

        public TreeNode next_node() => _Next;

        public TreeNode prev_node() => _Prev;

        INode<GenericPair<uint, ralranex.VCDObject>> INode<GenericPair<uint, ralranex.VCDObject>>.next_node() => _Next;

        INode<GenericPair<uint, ralranex.VCDObject>> INode<GenericPair<uint, ralranex.VCDObject>>.prev_node() => _Prev;
    }

    /// <summary>
    /// Position in the map; the head node stands for end().
    /// </summary>
    internal struct TreeIterator
    {
        internal TreeNode _Node;

        internal TreeIterator(TreeNode node)
        {
            _Node = node;
        }

        /// <summary>
        /// This compares node identity, not keys: two iterators are equal only when they are on the
        /// same node.
        /// </summary>
        public bool op_Equality(ref TreeIterator right) => _Node == right._Node;

        public bool op_Inequality(ref TreeIterator right) => !op_Equality(ref right);

        public static GenericPair<uint, ralranex.VCDObject> op_MemberSelection(ref TreeIterator it) => it._Node._Value;

        /// <summary>
        /// Stepping from the last node lands on the head, which is end(). Stepping from the head
        /// wraps round to the first node.
        /// </summary>
        public static TreeIterator op_Increment(ref TreeIterator it) => new TreeIterator(it._Node.next_node());
    }

    internal class MapEnumerator : IEnumerator<KeyValuePair<uint, ralranex.VCDObject>>
    {
        readonly TreeEnumerator<uint, GenericPair<uint, ralranex.VCDObject>> _Nodes;

        public MapEnumerator(TreeNode first)
        {
            _Nodes = new TreeEnumerator<uint, GenericPair<uint, ralranex.VCDObject>>(first);
        }

        public KeyValuePair<uint, ralranex.VCDObject> Current => new KeyValuePair<uint, ralranex.VCDObject>(_Nodes.Current.first, _Nodes.Current.second);

        object IEnumerator.Current => Current;

        public bool MoveNext() => _Nodes.MoveNext();

        public void Reset() => _Nodes.Reset();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The sorted map under ObjectMapBase: unique keys in the order of MapComparerTraits' comp;
    /// erased entries are released through the traits' unmake_value.
    /// </summary>
    internal class MapBase : MapComparerTraits, IEnumerable
    {
        /// <summary>
        /// The head is the sentinel: its _Next is the smallest key and its _Prev the largest. It is
        /// never unlinked by insert_node or clear.
        /// </summary>
        readonly TreeNode _Myhead = new TreeNode(true);
        /// <summary>
        /// This counts the non-head nodes. insert_node raises it and erase_node lowers it.
        /// </summary>
        int _Mysize;

        public MapBase()
        {
        }

        public MapBase(MapBase _Right)
        {
            // The source is walked from its front to its head, and a new pair holding the same key
            // and the same VCDObject reference is inserted for each entry. The objects themselves
            // are shared with the source.
            for (TreeNode node = _Right.front_node(); !node.is_head(); node = node.next_node())
            {
                // insert_node always assigns this, so the starting null is never read.
                GenericPair<TreeNode, bool> result = null;
                insert_node(ref result, new GenericPair<uint, ralranex.VCDObject>(node._Value.first, node._Value.second));
            }
        }

        public virtual object Clone() => new MapBase(this);

        public IEnumerator GetEnumerator() => new MapEnumerator(front_node());

        public int size() => _Mysize;

        public TreeNode head_node() => _Myhead;

        public TreeNode front_node() => _Myhead._Next;

        public TreeIterator begin() => new TreeIterator(front_node());

        public TreeIterator end() => new TreeIterator(_Myhead);

        /// <summary>
        /// First node whose key does not precede _Key, or the head.
        /// </summary>
        TreeNode lower_bound_node(uint _Key)
        {
            TreeNode node = front_node();
            // The scan is linear. With keys 2, 5, 9 and _Key 5 it stops at 5; with _Key 6 it stops
            // at 9; with _Key 10 it reaches the head.
            while (!node.is_head() && comp.Invoke(node._Value.first, _Key))
                node = node.next_node();
            return node;
        }

        public TreeIterator find(uint _Key)
        {
            TreeNode node = lower_bound_node(_Key);
            // lower_bound already ruled out node < _Key, so a key is found only when _Key < node
            // also fails.
            return !node.is_head() && !comp.Invoke(_Key, node._Value.first) ? new TreeIterator(node) : end();
        }

        public int count(uint _Key)
        {
            TreeIterator it = find(_Key);
            TreeIterator last = end();
            // Keys are unique, so the count is always 0 or 1.
            return it.op_Inequality(ref last) ? 1 : 0;
        }

        /// <summary>
        /// Inserts _Val unless its key is present; result is the node holding the key and whether
        /// it is new.
        /// </summary>
        public void insert_node(ref GenericPair<TreeNode, bool> result, GenericPair<uint, ralranex.VCDObject> _Val)
        {
            TreeNode next = lower_bound_node(_Val.first);
            // When the key is already present, the existing value stays, and the passed pair is
            // neither stored nor handed to unmake_value.
            if (!next.is_head() && !comp.Invoke(_Val.first, next._Value.first))
            {
                result = new GenericPair<TreeNode, bool>(next, false);
                return;
            }
            // The new node goes between next._Prev and next. In an empty map both are the head, so
            // the node becomes both the first and the last.
            TreeNode node = new TreeNode(false) { _Value = _Val, _Next = next, _Prev = next._Prev };
            next._Prev._Next = node;
            next._Prev = node;
            _Mysize++;
            result = new GenericPair<TreeNode, bool>(node, true);
        }

        public void erase_node(TreeNode _Where)
        {
            // Precondition: _Where is a live, non-head node of this map. The node keeps its own
            // links after unlinking, and each call lowers _Mysize again.
            _Where._Prev._Next = _Where._Next;
            _Where._Next._Prev = _Where._Prev;
            _Mysize--;
            GenericPair<uint, ralranex.VCDObject> value = _Where._Value;
            // unmake_value gets a reference to the local copy, so the node's _Value field is not
            // reassigned here.
            unmake_value(ref value);
        }

        public int erase(uint _Key)
        {
            TreeIterator it = find(_Key);
            TreeIterator last = end();
            if (it.op_Equality(ref last))
                return 0;
            erase_node(it._Node);
            return 1;
        }

        public void clear()
        {
            // Erasing from the front until the count reaches zero sends every pair through
            // unmake_value, and the map ends with only the head linked to itself.
            while (_Mysize > 0)
                erase_node(front_node());
        }
    }

    /// <summary>Value releasers of the map traits: a released key or value is reset.</summary>
    internal static class KeyTraits
    {
        public static void unmake_value(ref uint _Val) => _Val = 0;
    }

    internal static class ValueTraits
    {
        public static void unmake_value(ref ralranex.VCDObject _Val) => _Val = null;
    }

    internal static class UintUnmaker
    {
        public static void unmake_value(ref uint _Val) => _Val = 0;
    }

    internal static class AlarmTypesUnmaker
    {
        public static void unmake_value(ref ralranex.CVCDDecoder.CVCDAlarmTypes _Val) => _Val = null;
    }

    internal static class ByteCleanup
    {
        public static void unmake_value(ref byte _Val) => _Val = 0;
    }

    internal static class CounterCleanup
    {
        public static void unmake_value(ref ralranex.VCDCounter _Val) => _Val = null;
    }
}
