namespace GaldaZa.Launcher.Core
{
    /// <summary>A named state the diagnosis layer can return instead of guessing.</summary>
    public enum HdState
    {
        /// <summary>
        /// Declaration order fixes the values, Disabled = 0 through UnknownExe = 7.
        /// </summary>
        Disabled,
        NoClient,
        NotInstalled,
        Incomplete,
        Installed,
        ManualInstall,
        Foreign,
        UnknownExe,
    }
}
