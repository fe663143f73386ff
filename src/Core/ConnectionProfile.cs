/*
 * Describes a saved connection and its characters as plain settable properties that are stored as
 * JSON. Only Name raises PropertyChanged, so a view bound to any other property is not told when
 * it changes.
 */
using System.ComponentModel;

namespace brimeVel.Client.Core;

/// <summary>A saved connection, one element of the JSON array in <see cref="AppPaths.ProfilesFile"/>.</summary>
public class ConnectionProfile : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; set; } = Guid.NewGuid();

    private string _name = "New profile";
    public string Name
    {
        get => _name;
        // Raises the event on every set, even when the value is unchanged.
        set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
    }

    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 23;
    public bool UseSsl { get; set; }
    public bool SslAllowUntrusted { get; set; } = true;

    public string CharacterName { get; set; } = string.Empty;
    public List<CharacterCredential> Characters { get; set; } = new();
    public bool AutoConnect { get; set; }
    public bool AutoLogin { get; set; }
    public string LoginNamePrompt { get; set; } = string.Empty;
    public string LoginPasswordPrompt { get; set; } = string.Empty;
    public string StartupScript { get; set; } = string.Empty;

    public bool Gmcp { get; set; } = true;
    public bool Mxp { get; set; } = true;
    public bool Mccp { get; set; } = true;
    public bool Naws { get; set; } = true;
    public bool GaEorPrompt { get; set; }
    public bool StrictTelnet { get; set; }
    public bool Utf8Negotiation { get; set; } = true;
    public string TelnetTerminalType { get; set; } = "brimeVel";
    public bool LocalEcho { get; set; } = true;
    public bool PacketPatch { get; set; }
    public int PacketPatchDelayMs { get; set; } = 50;

    public bool LogEnabled { get; set; }
    public string LogPath { get; set; } = string.Empty;
    public bool LogTimestamp { get; set; }

    public string? DatabaseFilePath { get; set; }
    public List<CharInfoWidget>? CharInfoWidgets { get; set; }

    /// <summary>
    /// List controls that show a profile through ToString display its Name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>A character of a profile, with its password protected by <see cref="CredentialProtector"/>.</summary>
public class CharacterCredential
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Holds CredentialProtector.Protect output, base64 of nonce, tag and ciphertext; an empty
    /// password is stored as "", and Unprotect turns "" back into "".
    /// </summary>
    public string EncryptedPassword { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}
