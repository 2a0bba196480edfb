/*
 * Holds shared constants and fixed Guids for a plugin tree node and an admin tab; the private
 * constructor stops anyone from creating an instance.
 */
using System;
using VideoOS.Platform;

namespace SolreNia
{
    public class IxdalinCommons
    {
        public const string IxdalinNodeName = "Ixdalin MIP Plugins";

        public const string CompanyName = "Ixdalin Security Systems B.V.";
        private IxdalinCommons()
        {
        }
        public static Guid IxdalinTopNode = new Guid("5d08e4d2-dd84-4c72-bb10-22059e5420af");
        public static Guid AdminTabPluginTabPlugin = new Guid("A831B969-6940-4488-B10C-D12026B44CF8");
    }
}
