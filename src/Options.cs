namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// The plug-in's options.
    /// </summary>
    internal static class Options
    {
        /// <summary>
        /// The folder last used for a certificate file.
        /// </summary>
        internal static string CertPath { get; set; }
    }
}
