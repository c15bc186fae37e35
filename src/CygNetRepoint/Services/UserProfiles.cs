using Microsoft.Win32;

namespace CygNetRepoint;

/// <summary>One user account on this PC, and its profile folder.</summary>
internal sealed record UserProfile(string Sid, string Dir);

/// <summary>The user accounts that have a profile on this PC.</summary>
internal static class UserProfiles
{
    // Local and domain user accounts. Service accounts such as SYSTEM have other prefixes.
    private const string UserSidPrefix = "S-1-5-21-";

    /// <summary>The user accounts of the ProfileList key, with their expanded profile paths.</summary>
    public static List<UserProfile> Get()
    {
        var profiles = new List<UserProfile>();
        using var list = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        if (list == null)
            return profiles;
        foreach (var sid in list.GetSubKeyNames())
        {
            if (!sid.StartsWith(UserSidPrefix, StringComparison.OrdinalIgnoreCase))
                continue;
            using var key = list.OpenSubKey(sid);
            // GetValue expands a REG_EXPAND_SZ path such as %SystemDrive%\Users\name.
            if (key?.GetValue("ProfileImagePath") is string dir)
                profiles.Add(new UserProfile(sid, dir));
        }
        return profiles;
    }
}
