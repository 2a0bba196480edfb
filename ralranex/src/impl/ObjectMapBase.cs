/*
 * Exposes a MapBase tree of uint keys and VCDObject values through the IDictionary interface and
 * the ICollection of KeyValuePair interface. Each member turns into a tree call: writes go through
 * insert_node, and key queries go through find, count and erase. Pair-level queries walk nodes
 * from front_node until they reach head_node, which these loops treat as the end marker. CopyTo
 * runs the other way, stepping back from head_node with prev_node. Keys and Values build fresh
 * lists on each call.
 */
namespace cliext.impl
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Microsoft.VisualC.StlClr;
    using Microsoft.VisualC.StlClr.Generic;

    internal class ObjectMapBase : MapBase, IDictionary<uint, ralranex.VCDObject>
    {
        public ObjectMapBase(ObjectMapBase _Right) : base(_Right)
        {
        }

        public ObjectMapBase()
        {
        }

        /// <summary>
        /// Both accessors build a pair holding only the key, pass it to insert_node and use the
        /// node returned in result.first, so the getter takes the insert path rather than find,
        /// unlike TryGetValue.
        /// </summary>
        public virtual ralranex.VCDObject this[uint _Key]
        {
            get 
            {
                GenericPair<TreeNode, bool> result = null;
                this.insert_node(ref result, new GenericPair<uint, ralranex.VCDObject>(_Key));
                return result.first._Value.second;
            }
            set
            {
                GenericPair<TreeNode, bool> result = null;
                this.insert_node(ref result, new GenericPair<uint, ralranex.VCDObject>(_Key));
                result.first._Value.second = value;
            }
        }

        int ICollection<KeyValuePair<uint, ralranex.VCDObject>>.Count
        {
            get
            {
                return this.size();
            }
        }

        bool ICollection<KeyValuePair<uint, ralranex.VCDObject>>.IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Fills the array from the top down: with size 3 and _First 2, the node just before
        /// head_node goes to slot 4, then slots 3 and 2 follow, so the array ends up in forward
        /// order; the array needs room through _First + size() - 1.
        /// </summary>
        void ICollection<KeyValuePair<uint, ralranex.VCDObject>>.CopyTo(KeyValuePair<uint, ralranex.VCDObject>[] _Dest, int _First)
        {
            TreeNode node = this.head_node();
            int num = this.size() - 1;
            // An empty map gives num of -1, so nothing is written.
            if (num >= 0)
            {
                do
                {
                    node = node.prev_node();
                    _Dest[num + _First] = new KeyValuePair<uint, ralranex.VCDObject>(node._Value.first, node._Value.second);
                    num--;
                }
                while (num >= 0);
            }
        }

        /// <summary>
        /// MapEnumerator starts at the first node, the same front-to-head order the other walks
        /// use.
        /// </summary>
        IEnumerator<KeyValuePair<uint, ralranex.VCDObject>> IEnumerable<KeyValuePair<uint, ralranex.VCDObject>>.GetEnumerator()
        {
            return new MapEnumerator(this.front_node());
        }

        /// <summary>
        /// The pair returned by insert_node is discarded, so this Add reports nothing about whether
        /// a new node was made.
        /// </summary>
        void IDictionary<uint, ralranex.VCDObject>.Add(uint _Keyval, ralranex.VCDObject _Mappedval)
        {
            GenericPair<TreeNode, bool> result = null;
            this.insert_node(ref result, new GenericPair<uint, ralranex.VCDObject>(_Keyval, _Mappedval));
        }

        void ICollection<KeyValuePair<uint, ralranex.VCDObject>>.Add(KeyValuePair<uint, ralranex.VCDObject> _Kvpair)
        {
            GenericPair<TreeNode, bool> result = null;
            this.insert_node(ref result, new GenericPair<uint, ralranex.VCDObject>(_Kvpair.Key, _Kvpair.Value));
        }

        void ICollection<KeyValuePair<uint, ralranex.VCDObject>>.Clear()
        {
            this.clear();
        }

        /// <summary>
        /// Linear scan that compares the whole pair with GenericPair.Equals against each stored
        /// value, so the value must match as well as the key; it does not use the key ordering to
        /// narrow the search.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ICollection<KeyValuePair<uint, ralranex.VCDObject>>.Contains(KeyValuePair<uint, ralranex.VCDObject> _Kvpair)
        {
            TreeNode node;
            GenericPair<uint, ralranex.VCDObject> other = new GenericPair<uint, ralranex.VCDObject>(_Kvpair.Key, _Kvpair.Value);
            for (node = this.front_node(); node != this.head_node(); node = node.next_node())
            {
                if (other.Equals(node._Value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// erase returns how many entries went away, so any nonzero count means the key was
        /// present.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool IDictionary<uint, ralranex.VCDObject>.Remove(uint _Keyval) => 
            (this.erase(_Keyval) != 0);

        /// <summary>
        /// Stops at the first node whose key and value both equal the argument; if the loop runs
        /// off the end, node is head_node and nothing is erased.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ICollection<KeyValuePair<uint, ralranex.VCDObject>>.Remove(KeyValuePair<uint, ralranex.VCDObject> _Kvpair)
        {
            TreeNode node;
            for (node = this.front_node(); node != this.head_node(); node = node.next_node())
            {
                if (_Kvpair.Key.Equals(node._Value.first))
                {
                    if (_Kvpair.Value.Equals(node._Value.second))
                    {
                        break;
                    }
                }
            }
            if (node != this.head_node())
            {
                this.erase_node(node);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies keys in iterator order into a new List that later map changes do not reach; end()
        /// is fetched again after each step.
        /// </summary>
        ICollection<uint> IDictionary<uint, ralranex.VCDObject>.Keys
        {
            get
            {
                List<uint> list = new List<uint>();
                TreeIterator it = this.begin();
                TreeIterator end = this.end();
                while (it.op_Inequality(ref end))
                {
                    list.Add(TreeIterator.op_MemberSelection(ref it).first);
                    it = TreeIterator.op_Increment(ref it);
                    end = this.end();
                }
                return list;
            }
        }

        ICollection<ralranex.VCDObject> IDictionary<uint, ralranex.VCDObject>.Values
        {
            get
            {
                List<ralranex.VCDObject> list = new List<ralranex.VCDObject>();
                TreeIterator it = this.begin();
                TreeIterator end = this.end();
                while (it.op_Inequality(ref end))
                {
                    list.Add(TreeIterator.op_MemberSelection(ref it).second);
                    it = TreeIterator.op_Increment(ref it);
                    end = this.end();
                }
                return list;
            }
        }

        /// <summary>
        /// Uses count, so a key is present whenever at least one node holds it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool IDictionary<uint, ralranex.VCDObject>.ContainsKey(uint _Keyval) => 
            (this.count(_Keyval) != 0);

        /// <summary>
        /// find returns end() for a missing key; the out value is then null and the result is
        /// false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool IDictionary<uint, ralranex.VCDObject>.TryGetValue(uint _Keyval, out ralranex.VCDObject _Mappedval)
        {
            TreeIterator it = this.find(_Keyval);
            TreeIterator end = this.end();
            if (it.op_Equality(ref end))
            {
                _Mappedval = null;
                return false;
            }
            _Mappedval = TreeIterator.op_MemberSelection(ref it).second;
            return true;
        }
    }
}
