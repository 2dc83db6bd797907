/*
 * Pairs an application path with a database path and leaves the validity check for that pair to
 * ResidentController.
 */
using JetBrains.Annotations;

namespace Main.Resident;

public class ResidentDbItem
{
    [UsedImplicitly]
    public string AppPath { get; }
    [UsedImplicitly]
    public string DbPath { get; }

    public ResidentDbItem(string appPath, string dbPath)
    {
        AppPath = appPath;
        DbPath = dbPath;
    }

    public bool IsValid()
    {
        return ResidentController.IsValid(this);
    }
}
