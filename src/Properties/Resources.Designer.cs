namespace CASH.Properties
{
    /// <summary>
    /// The tray menu's images (blank placeholders), read from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("CASH.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap start { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("start"); } }
        internal static global::System.Drawing.Bitmap stop { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("stop"); } }
        internal static global::System.Drawing.Bitmap refresh { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("refresh"); } }
        internal static global::System.Drawing.Bitmap download { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("download"); } }
        internal static global::System.Drawing.Bitmap settings { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("settings"); } }
        internal static global::System.Drawing.Bitmap registration { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("registration"); } }
        internal static global::System.Drawing.Bitmap exit { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("exit"); } }
    }
}
