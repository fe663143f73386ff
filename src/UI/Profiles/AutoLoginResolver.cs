using System.Windows;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Profiles;

/// <summary>Picks the character a profile logs in with automatically.</summary>
public static class AutoLoginResolver
{
    /// <summary>
    /// Null unless the profile's AutoLogin is on; else its default character, else its only or
    /// first one (null when it has none).
    /// </summary>
    public static CharacterCredential? Resolve(ConnectionProfile profile, Window? owner) =>
        !profile.AutoLogin ? null
        : profile.Characters.FirstOrDefault(c => c.IsDefault) ?? profile.Characters.FirstOrDefault();
}
