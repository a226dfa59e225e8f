namespace Read_Atmos
{
    /// <summary>
    /// Export columns: Standard writes the summary columns, Extended every field plus formulas.
    /// </summary>
    internal enum ExportVerbosity
    {
        Standard,
        Extended
    }
}
