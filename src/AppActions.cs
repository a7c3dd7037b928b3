namespace DesktopRain;

/// <summary>
/// Everything the tray menu and settings panel DO, as named actions the window
/// hands the controllers at call time instead of each of them calling Program's
/// method directly.
/// </summary>
sealed class AppActions
{
    /// <summary>
    /// Every member is required, so the window must supply them all when it builds this.
    /// </summary>
    public required WeatherSync Sync { get; init; }
    public required Func<bool> HotkeyUnavailable { get; init; }
    public required Func<Task<string>> CheckForUpdates { get; init; }
    public required Func<Task> InstallUpdate { get; init; }
    public required Func<string> PendingUpdate { get; init; }
    public required Action Install { get; init; }
    public required Func<IReadOnlyList<(string Name, string Label)>> Monitors { get; init; }
    public required Func<string, (string Activate, string Blocker)> Activate { get; init; }
    public required Action<bool> Contact { get; init; }
    public required Action Buy { get; init; }
    public required Action CopyPcCode { get; init; }
    public required Action TogglePause { get; init; }
}
