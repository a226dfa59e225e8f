namespace Read_Atmos
{
    /// <summary>
    /// Passed to PipetteProtocol.DoCommandInParseableWay and WaitForEcho.
    /// </summary>
    internal enum WaitForEcho
    {
        No,
        Yes
    }
}
