/*
 * Holds one account's session figures for a performance list and turns them into display text. Raw
 * values arrive through UpdateUsage or direct property sets. Each generated change hook then
 * raises change notification for the formatted text built from that value, so bound views refresh
 * both. Name and initial are fixed when the object is built from the profile.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IdleHub.Models;
using System.Linq;

namespace IdleHub.ViewModels;

public sealed partial class PerformanceSessionViewModel : ObservableObject
{
    [ObservableProperty]
    private long? memoryBytes;

    [ObservableProperty]
    private double? cpuPercentage;

    [ObservableProperty]
    private TimeSpan sessionDuration;

    [ObservableProperty]
    private double memoryBarPercentage;

    [ObservableProperty]
    private BrowserSessionState sessionState;

    public PerformanceSessionViewModel(AccountProfile profile)
    {
        AccountId = profile.Id;
        Name = profile.Name;
        Initial = CreateInitial(profile.Name);
    }

    public string AccountId { get; }

    public string Name { get; }

    public string Initial { get; }

    /// <summary>
    /// Any state not listed here falls back to the same text as Active.
    /// </summary>
    public string StatusText => SessionState switch
    {
        BrowserSessionState.Active => "Ativa",
        BrowserSessionState.Background => "Segundo plano",
        BrowserSessionState.Suspended => "Suspensa",
        _ => "Ativa"
    };

    public string StatusGlyph => SessionState == BrowserSessionState.Active ? "●" : "○";

    /// <summary>
    /// Bytes are shown as whole megabytes, so 157286400 bytes becomes 150 MB, and a null value
    /// shows as --.
    /// </summary>
    public string MemoryValueText => MemoryBytes is { } memory
        ? $"{memory / 1024d / 1024d:0} MB"
        : "--";

    public string CpuValueText => CpuPercentage is { } cpu
        ? $"{cpu:0.0}%"
        : "--";

    public string DurationValueText => FormatDuration(SessionDuration);

    public void UpdateUsage(long? memoryBytes, double? cpuPercentage, TimeSpan sessionDuration)
    {
        MemoryBytes = memoryBytes;
        CpuPercentage = cpuPercentage;
        SessionDuration = sessionDuration;
    }

    partial void OnMemoryBytesChanged(long? value)
    {
        OnPropertyChanged(nameof(MemoryValueText));
    }

    partial void OnCpuPercentageChanged(double? value)
    {
        OnPropertyChanged(nameof(CpuValueText));
    }

    partial void OnSessionDurationChanged(TimeSpan value)
    {
        OnPropertyChanged(nameof(DurationValueText));
    }

    partial void OnSessionStateChanged(BrowserSessionState value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusGlyph));
    }

    private static string CreateInitial(string name)
    {
        // FirstOrDefault yields the default char when the name has no letter or digit, such as an
        // empty or all-punctuation name, and that case maps to ?.
        var letter = name.Trim().FirstOrDefault(char.IsLetterOrDigit);
        return letter == default ? "?" : char.ToUpperInvariant(letter).ToString();
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Hours are truncated total hours and are not wrapped at a day, so 26 h 5 m 3 s prints as
        // 26:05:03.
        var hours = (int)duration.TotalHours;
        return $"{hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }
}
