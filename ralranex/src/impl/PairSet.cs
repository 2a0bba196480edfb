/*
 * Adds no behavior to PairCollection beyond a default constructor and a copy constructor that
 * passes its source to the base.
 */
namespace cliext.impl
{
    using System.Reflection;
    using Microsoft.VisualC.StlClr;
    using Microsoft.VisualC.StlClr.Generic;

    [DefaultMember("Item")]
    internal class PairSet : PairCollection
    {
        public PairSet(PairSet _Right) : base(_Right)
        {
        }

        public PairSet()
        {
        }
    }
}
