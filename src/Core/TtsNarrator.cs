using System.Speech.Synthesis;

namespace brimeVel.Client.Core;

/// <summary>
/// Thin wrapper around SpeechSynthesizer that narrates MUD output.
/// Fires and forgets each utterance; cancels the previous one when a new line arrives
/// so queued narration never falls far behind the live feed.
/// </summary>
public sealed class TtsNarrator : IDisposable
{
    private readonly SpeechSynthesizer _synth = new();
    private string?                    _lastSpoken;
    private DateTime                   _lastSpokenAt;

    // -- Public state ---------------------------------------------------
    public bool Enabled     { get; set; }
    /// <summary>When true, repeated identical lines within 2 s are not re-read aloud.</summary>
    public bool SkipRepeats { get; set; } = true;

    // -- Configuration --------------------------------------------------

    public void ApplySettings(ClientSettings s)
    {
        Enabled     = s.TtsEnabled;
        // The TtsSkipPrompts setting drives repeat suppression, not prompt skipping.
        SkipRepeats = s.TtsSkipPrompts;
        // The values are clamped to the ranges the synthesizer accepts: a rate of 15 becomes 10,
        // and a volume of -5 becomes 0.
        _synth.Rate   = Math.Clamp(s.TtsRate,   -10, 10);
        _synth.Volume = Math.Clamp(s.TtsVolume,   0, 100);

        if (!string.IsNullOrEmpty(s.TtsVoice))
        {
            try { _synth.SelectVoice(s.TtsVoice); }
            catch (ArgumentException) { /* unknown voice – keep current */ }
        }
    }

    // -- Narration ------------------------------------------------------

    /// <summary>
    /// Narrates a line of clean (ANSI-stripped) text.
    /// Ignores blank lines, very short lines, and (optionally) recent repeats.
    /// </summary>
    public void Narrate(string cleanText)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(cleanText)) return;
        if (ShouldSkip(cleanText)) return;

        // The line is recorded before speaking, so a repeat check compares against the last line
        // queued, even if it was cut off.
        _lastSpoken   = cleanText;
        _lastSpokenAt = DateTime.Now;

        // Cancelling first keeps speech close to the live feed. A burst of lines means only the
        // latest is heard in full.
        _synth.SpeakAsyncCancelAll();   // drop anything not yet spoken
        _synth.SpeakAsync(cleanText);   // speak this line
    }

    // -- Filtering ------------------------------------------------------

    private bool ShouldSkip(string text)
    {
        // Two characters or fewer are always skipped, even when SkipRepeats is off.
        if (text.Length <= 2) return true;  // single-char / short prompts
        if (!SkipRepeats) return false;
        // Suppress exact duplicates that arrive within 2 seconds (common for status bars)
        return text == _lastSpoken
            && (DateTime.Now - _lastSpokenAt) < TimeSpan.FromSeconds(2);
    }

    // -- Voice enumeration ----------------------------------------------

    /// <summary>Returns the names of all enabled installed voices.</summary>
    public string[] GetVoices() =>
        _synth.GetInstalledVoices()
              .Where(v => v.Enabled)
              .Select(v => v.VoiceInfo.Name)
              .ToArray();

    // -- Disposal -------------------------------------------------------

    public void Dispose()
    {
        _synth.SpeakAsyncCancelAll();
        _synth.Dispose();
    }
}
