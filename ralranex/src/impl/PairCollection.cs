/*
 * Adds to ObjectMapBase a second collection view whose elements are the tree's own GenericPair
 * values instead of KeyValuePair copies. Its members mirror the KeyValuePair ones. Add passes the
 * given pair straight to insert_node, Contains and Remove scan nodes from front_node until
 * head_node, and CopyTo fills the array backward from head_node. Enumeration uses a TreeEnumerator
 * that starts at the first node.
 */
namespace cliext.impl
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Microsoft.VisualC.StlClr;
    using Microsoft.VisualC.StlClr.Generic;

    [DefaultMember("Item")]
    internal class PairCollection : ObjectMapBase, ICollection<GenericPair<uint, ralranex.VCDObject>>, IEnumerable<GenericPair<uint, ralranex.VCDObject>>
    {
        public PairCollection(PairCollection _Right) : base(_Right)
        {
        }

        public PairCollection()
        {
        }

        int ICollection<GenericPair<uint, ralranex.VCDObject>>.Count
        {
            get
            {
                return this.size();
            }
        }

        bool ICollection<GenericPair<uint, ralranex.VCDObject>>.IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the KeyValuePair version, each slot gets node._Value itself rather than a newly
        /// built pair; slots _First through _First + size() - 1 are filled from the top down, and
        /// an empty map writes nothing.
        /// </summary>
        void ICollection<GenericPair<uint, ralranex.VCDObject>>.CopyTo(GenericPair<uint, ralranex.VCDObject>[] _Dest, int _First)
        {
            TreeNode node = this.head_node();
            int num = this.size() - 1;
            if (num >= 0)
            {
                do
                {
                    node = node.prev_node();
                    _Dest[num + _First] = node._Value;
                    num--;
                }
                while (num >= 0);
            }
        }

        IEnumerator<GenericPair<uint, ralranex.VCDObject>> IEnumerable<GenericPair<uint, ralranex.VCDObject>>.GetEnumerator()
        {
            return new TreeEnumerator<uint, GenericPair<uint, ralranex.VCDObject>>(this.front_node());
        }

        /// <summary>
        /// The caller's pair goes to insert_node as it is, and the insertion result is ignored.
        /// </summary>
        void ICollection<GenericPair<uint, ralranex.VCDObject>>.Add(GenericPair<uint, ralranex.VCDObject> _Val)
        {
            GenericPair<TreeNode, bool> result = null;
            this.insert_node(ref result, _Val);
        }

        void ICollection<GenericPair<uint, ralranex.VCDObject>>.Clear()
        {
            this.clear();
        }

        /// <summary>
        /// Matches with GenericPair.Equals on the whole stored pair, visiting nodes in order until
        /// head_node.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ICollection<GenericPair<uint, ralranex.VCDObject>>.Contains(GenericPair<uint, ralranex.VCDObject> _Val)
        {
            TreeNode node;
            for (node = this.front_node(); node != this.head_node(); node = node.next_node())
            {
                if (_Val.Equals(node._Value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares key and value separately and erases only the first node where both match;
        /// reaching head_node means there was no match, and the method returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool ICollection<GenericPair<uint, ralranex.VCDObject>>.Remove(GenericPair<uint, ralranex.VCDObject> _Val)
        {
            TreeNode node;
            for (node = this.front_node(); node != this.head_node(); node = node.next_node())
            {
                if (_Val.first.Equals(node._Value.first))
                {
                    if (_Val.second.Equals(node._Value.second))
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
    }
}
