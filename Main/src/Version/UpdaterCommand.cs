namespace FreeFitUpdater
{
    /// <summary>
    /// Instruction file (UpdaterCommand.json) for the updater program (FreeFitUpdater.exe) of an in-place update:
    /// which program to replace with which downloaded package, and whether to start it again afterwards.
    /// </summary>
    public class UpdaterCommand
    {
        public string OldAppPath { get; set; }

        public string Ver { get; set; }

        public string PackagePath { get; set; }

        public bool Restart { get; set; }

        public string RestartDataPath { get; set; }
    }
}
