namespace Belvofen.Nornerex.Diagnostic
{
    /// <summary>
    /// Trace levels taken by NornerexPanel.TraceMsg (0 information, 1 warning, 2 error).
    /// </summary>
    public static class eVerbosity
    {
        public const int eDebug = 0;
        public const int eError = 2;
    }
}
