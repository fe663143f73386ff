namespace brimeVel.Client.Core;

/// <summary>Client-wide settings, saved as one JSON object by <see cref="SettingsService"/>.</summary>
public class ClientSettings
{
    public string Theme { get; set; } = "Cartographer (Dark)";
    public Guid? LastProfileId { get; set; }

    /// <summary>The 16 ANSI colours as "#RRGGBB"; null (or a null slot) means the factory colour.</summary>
    public string?[]? AnsiColors { get; set; }

    public int HistorySize { get; set; } = 100;
    public string OutputFont { get; set; } = "Consolas";
    public double OutputFontSize { get; set; } = 12;

    public bool SpeedwalkEnabled { get; set; } = true;
    public bool VerboseMode { get; set; }
    public bool RepeatEnterCommand { get; set; }
    public int SoundVolume { get; set; } = 100;

    public bool TtsEnabled { get; set; }
    public int TtsRate { get; set; }
    public int TtsVolume { get; set; } = 100;
    public bool TtsSkipPrompts { get; set; } = true;
    /// <summary>Empty means the system default voice.</summary>
    public string? TtsVoice { get; set; }
}
