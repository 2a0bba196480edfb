/*
 * Concrete leaf of the PairSet, PairCollection, ObjectMapBase, MapBase chain, adding only
 * constructors and a Clone that goes through the copy constructor.
 */
namespace cliext
{
    using cliext.impl;
    using System.Reflection;
    using Microsoft.VisualC.StlClr;

    [DefaultMember("Item")]
    internal class ObjectMap : PairSet
    {
        public ObjectMap(ObjectMap _Right) : base(_Right)
        {
        }

        public ObjectMap()
        {
        }

        public override object Clone() => 
            new ObjectMap(this);
    }
}
