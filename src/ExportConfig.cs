namespace Read_Atmos
{
    /// <summary>
    /// Export choices; Multi and ClearMemory start false when not set.
    /// </summary>
    internal class ExportConfig
    {
        // note: bool default value is false
        public bool Multi { get; set; }
        public bool ClearMemory { get; set; }
        public ExportVerbosity Verbosity { get; set; }
    }
}
