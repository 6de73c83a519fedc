/*
 * Enumerations for preference choices: close behavior, startup behavior, performance sort key,
 * workspace layout and navigation section. The layout members carry explicit values 1 through 4
 * that match the number in each name.
 */
namespace IdleHub.Models;

public enum CloseBehavior
{
    Ask,
    MinimizeToTray,
    Exit
}

public enum StartupBehavior
{
    RestoreLastState,
    OpenWorkspace,
    OpenEmpty
}

public enum PerformanceSortMode
{
    Memory,
    Cpu,
    Duration,
    Account
}

public enum WorkspaceLayoutMode
{
    Single = 1,
    Two = 2,
    Three = 3,
    Four = 4
}

public enum WorkspaceSection
{
    Accounts,
    Workspaces,
    Games,
    Favorites,
    Recent,
    Settings
}
