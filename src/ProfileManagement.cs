/*
 * Renames or deletes the active gameplay profile. Each change runs through
 * ProfileSharing.Transaction, so a failure in it or in persist rolls the settings back.
 */
using System.IO;

namespace Coastal;
internal static class ProfileManagement
{
    internal static void Rename(GameplaySettings settings, string name, Action persist)
    {
        // The name is trimmed before the checks, so "  a  " becomes "a". An empty name, one over
        // 40 characters or one with control characters is rejected.
        name = name.Trim();
        if (name is [] || name.Length > 40 || name.Any(char.IsControl)) throw new InvalidDataException("Use a name of 1–40 characters.");
        if (name == settings.Active) return;
        if (settings.Profiles.ContainsKey(name)) throw new InvalidDataException("A profile already uses this name.");
        // Removing and re-adding moves the profile under the new key, and Active follows it.
        ProfileSharing.Transaction(settings, () => { var profile = settings.Profiles[settings.Active]; settings.Profiles.Remove(settings.Active); settings.Profiles.Add(name, profile); settings.Active = name; }, persist);
    }

    internal static void Delete(GameplaySettings settings, Action persist)
    {
        if (settings.Profiles.Count <= 1) throw new InvalidDataException("Keep at least one profile.");
        // The next active profile is whichever key the dictionary enumerates first.
        ProfileSharing.Transaction(settings, () => { settings.Profiles.Remove(settings.Active); settings.Active = settings.Profiles.Keys.First(); }, persist);
    }
}
