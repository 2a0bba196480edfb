namespace TorviRix.Properties
{
    /// <summary>The images the plug-ins show for their nodes and tabs (placeholders).</summary>
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("TorviRix.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        public static global::System.Drawing.Bitmap Ixdalin_TopNode_Single => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Ixdalin_TopNode_Single");

        public static global::System.Drawing.Bitmap Ixdalin_TopNode_Single_Small => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Ixdalin_TopNode_Single_Small");
    }
}
