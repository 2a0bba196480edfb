// Stand-in for the STL/CLR support types (Microsoft.VisualC.STLCLR), which .NET Framework has and
// Mono lacks: the members the decoder's maps use, written from their calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.VisualC.StlClr
{
    public delegate TResult BinaryDelegate<TArg1, TArg2, TResult>(TArg1 left, TArg2 right);

    public class GenericPair<TValue1, TValue2>
    {
        public TValue1 first;
        public TValue2 second;

        public GenericPair(TValue1 first)
        {
            this.first = first;
        }

        public GenericPair(TValue1 first, TValue2 second)
        {
            this.first = first;
            this.second = second;
        }

        public override bool Equals(object obj)
        {
            return obj is GenericPair<TValue1, TValue2> other && Equals(first, other.first) && Equals(second, other.second);
        }

        public override int GetHashCode() => first?.GetHashCode() ?? 0;
    }
}

namespace Microsoft.VisualC.StlClr.Generic
{
    /// <summary>A node of a container's circular node chain; the head node marks its end.</summary>
    public interface INode<TValue>
    {
        TValue _Value { get; set; }
        bool is_head();
        INode<TValue> next_node();
        INode<TValue> prev_node();
    }

    /// <summary>Enumerates the values of a tree from a node up to the head node.</summary>
    public class TreeEnumerator<TKey, TValue> : IEnumerator<TValue>
    {
        readonly INode<TValue> _first;
        INode<TValue> _node;

        public TreeEnumerator(INode<TValue> first)
        {
            _first = first;
        }

        public TValue Current => _node._Value;
        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if (_node != null && _node.is_head())
                return false;
            _node = _node == null ? _first : _node.next_node();
            return !_node.is_head();
        }

        public void Reset() => _node = null;
        public void Dispose() { }
    }
}
