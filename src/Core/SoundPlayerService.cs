using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO;
using System.Windows.Media;
using System;

namespace brimeVel.Client.Core;

/// <summary>
/// Thin wrapper over <see cref="MediaPlayer"/> so the scripting engine can
/// serve the <c>#sound</c> command.
/// Each call spawns a fresh player so overlapping sounds (e.g. a combat
/// trigger firing while a tell ding is mid-playback) don't clip each other.
/// </summary>
public sealed class SoundPlayerService
{
    private readonly ILogger _log;
    /// <summary>
    /// Holds a reference to each player while it plays. Cleanup removes it.
    /// </summary>
    private readonly List<MediaPlayer> _players = new();

    public double Volume { get; set; } = 1.0;

    public SoundPlayerService(ILogger? log = null)
    {
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>
    /// Plays the audio file at <paramref name="path"/>. Missing/unreadable
    /// files are logged and silently ignored rather than throwing, so a typo
    /// in a script does not crash the client.
    /// </summary>
    public void Play(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                _log.LogWarning("#sound: file not found: {Path}", path);
                return;
            }

            // Volume is read once per call. Later changes affect only sounds started afterwards.
            var player = new MediaPlayer { Volume = Math.Clamp(Volume, 0.0, 1.0) };
            player.MediaEnded  += Player_Ended;
            player.MediaFailed += Player_Failed;

            // A relative path that exists is made absolute, as the Uri needs.
            player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));
            player.Play();
            // Kept only once playing, so a player that failed to open is not held forever.
            _players.Add(player);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "#sound: failed to play {Path}", path);
        }
    }

    private void Player_Ended(object? sender, EventArgs e) => Cleanup(sender as MediaPlayer);

    private void Player_Failed(object? sender, ExceptionEventArgs e) =>
        Cleanup(sender as MediaPlayer);

    private void Cleanup(MediaPlayer? player)
    {
        if (player is null) return;
        // Handlers are detached before Close, so closing cannot raise another Cleanup for the same
        // player.
        player.MediaEnded  -= Player_Ended;
        player.MediaFailed -= Player_Failed;
        _players.Remove(player);
        player.Close();
    }

    public void StopAll()
    {
        // Iterates over a copy, because Cleanup removes entries from the list.
        foreach (var p in _players.ToArray())
            Cleanup(p);
    }
}
