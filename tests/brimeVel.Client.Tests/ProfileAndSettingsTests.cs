/*
 * Checks that connection profiles, client settings and protected passwords survive a save and
 * load, and that a damaged or missing file loads as empty data or defaults instead of throwing.
 * ProfileService and SettingsService read and write the files named by AppPaths, so a later Load
 * sees what an earlier Save in the same test wrote.
 */
using brimeVel.Client.Core;

namespace brimeVel.Client.Tests;

public class ProfileAndSettingsTests
{
    [Fact]
    public void ProfilesAreSavedAndLoadedBackWithCharacters()
    {
        var profile = new ConnectionProfile
        {
            Name = "Legend", Host = "127.0.0.1", Port = 9999, AutoLogin = true,
            Characters = [new CharacterCredential { Name = "Hero", EncryptedPassword = CredentialProtector.Protect("pw 1"), IsDefault = true }],
            CharInfoWidgets = [new CharInfoWidget { Type = "StatBar", Label = "HP", GmcpPackage = "Char.Vitals", ValueField = "hp", MaxField = "maxhp" }],
        };
        ProfileService.Save([profile]);

        // Assert.Single needs exactly one profile back, so Save replaces the stored list rather
        // than adding to it.
        var loaded = Assert.Single(ProfileService.Load());
        Assert.Equal(profile.Id, loaded.Id);
        Assert.Equal(("Legend", 9999, true), (loaded.Name, loaded.Port, loaded.AutoLogin));
        var character = Assert.Single(loaded.Characters);
        Assert.True(character.IsDefault);
        // Only the protected form is stored, and Unprotect must return the original text.
        Assert.Equal("pw 1", CredentialProtector.Unprotect(character.EncryptedPassword));
        Assert.Equal("maxhp", Assert.Single(loaded.CharInfoWidgets!).MaxField);
        // ToString gives the profile's Name.
        Assert.Equal("Legend", loaded.ToString());

        File.WriteAllText(AppPaths.ProfilesFile, "{ not json");
        // Text that is not JSON loads as an empty list instead of raising an error.
        Assert.Empty(ProfileService.Load());
        // The unreadable file is kept aside, so saving the empty list loses nothing.
        ProfileService.Save([]);
        // The damaged text must reappear unchanged in the ".bak" file after the save.
        Assert.Equal("{ not json", File.ReadAllText(AppPaths.ProfilesFile + ".bak"));
        File.Delete(AppPaths.ProfilesFile);
        // A missing file also loads as an empty list.
        Assert.Empty(ProfileService.Load());
    }

    [Fact]
    public void PresetWidgetsAndCharactersAreKept()
    {
        // Each preset name maps to a factory, and calling it yields the widget list.
        var widgets = CharInfoPresets.All["LegendMUD"]().ToList();
        var profile = new ConnectionProfile
        {
            Name = "Preset",
            CharInfoWidgets = widgets,
            Characters = [new() { Name = "Alt" }, new() { Name = "Main", IsDefault = true, EncryptedPassword = CredentialProtector.Protect("s3") }],
        };
        // A second profile is saved alongside, so the lookup by Id has to pick the right one.
        ProfileService.Save([new ConnectionProfile { Name = "Other" }, profile]);

        var loaded = ProfileService.Load().Single(p => p.Id == profile.Id);
        // Widgets are compared field by field and in order, so order and BarColor must both
        // survive.
        Assert.Equal(widgets.Select(w => (w.Type, w.Label, w.GmcpPackage, w.ValueField, w.MaxField, w.BarColor)),
                     loaded.CharInfoWidgets!.Select(w => (w.Type, w.Label, w.GmcpPackage, w.ValueField, w.MaxField, w.BarColor)));
        // Character order is kept, and a character with no password loads too.
        Assert.Equal(["Alt", "Main"], loaded.Characters.Select(c => c.Name));
        Assert.Equal("s3", CredentialProtector.Unprotect(loaded.Characters.Single(c => c.IsDefault).EncryptedPassword));
    }

    [Fact]
    public void TimerListWidgetShowsEveryEntryOfAnObjectMap()
    {
        // The factory builds it so from a TimerList widget; it touches no WPF type itself.
        var timers = new UI.Panels.TimerListWidgetViewModel("Affects", "Char.Afflictions");
        timers.UpdateFromJson("{\"haste\": 5, \"shield\": true, \"bless\": \"3m\"}");
        // Each value is turned to text: 5 becomes "5", true becomes "True" and the string loses
        // its quotes, all in the JSON's order.
        Assert.Equal([("haste", "5"), ("shield", "True"), ("bless", "3m")], timers.Entries.Select(e => (e.Name, e.Duration)));
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBackAndDefaultWhenMissingOrBroken()
    {
        // Only slot 2 of the sixteen colours is set, and the rest stay null.
        var settings = new ClientSettings { Theme = "Light", TtsRate = 3, AnsiColors = new string?[16] };
        settings.AnsiColors[2] = "#00FF00";
        SettingsService.Save(settings);

        var loaded = SettingsService.Load();
        Assert.Equal(("Light", 3, "#00FF00"), (loaded.Theme, loaded.TtsRate, loaded.AnsiColors![2]));

        File.WriteAllText(AppPaths.SettingsFile, "[1,2");
        var fallback = SettingsService.Load();
        // Settings that cannot be read fall back to defaults: no colour overrides and speedwalk
        // on.
        Assert.Null(fallback.AnsiColors);
        Assert.True(fallback.SpeedwalkEnabled);
    }

    [Fact]
    public void CredentialRoundTripAndUnreadableInput()
    {
        string secret = CredentialProtector.Protect("hunter2");
        Assert.NotEqual("hunter2", secret);
        Assert.Equal("hunter2", CredentialProtector.Unprotect(secret));
        Assert.Equal("", CredentialProtector.Protect(""));
        Assert.Equal("", CredentialProtector.Unprotect(""));
        // Input that is not base64 gives an empty string instead of an exception.
        Assert.Equal("", CredentialProtector.Unprotect("not base64!"));
        // Bytes that Protect never produced also unprotect to an empty string.
        Assert.Equal("", CredentialProtector.Unprotect(Convert.ToBase64String(new byte[40])));
    }
}
