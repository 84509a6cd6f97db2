namespace GaldaVex.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The script of the "db" V8 extension that Browser/Local/RenderProcessHandler registers.
        /// </summary>
        internal static string db
        {
            get { return "var db = {};"; }
        }
    }
}
