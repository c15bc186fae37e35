using Microsoft.Win32;

namespace CygNetRepoint;

/// <summary>
/// Writes the chosen domain and its server addresses under one scope's CygNet key.
/// </summary>
internal static class DomainKeys
{
    /// <summary>
    /// Sets <c>Domains\&lt;DomainId&gt;</c> Addresses and <c>Domains</c> Default, and for the
    /// machine <c>Net</c> Domain. With ClearAll, every other domain is deleted.
    /// </summary>
    public static void Write(RegistryKey cygNet, RepointInput input, bool machine)
    {
        using (var domains = cygNet.CreateSubKey("Domains", true))
        {
            using (var domain = domains.CreateSubKey(input.DomainId, true))
            {
                var saved = domain.GetValue("Addresses") as string[] ?? [];
                domain.SetValue("Addresses", Addresses(input.Addresses, saved, input.ClearAll).ToArray(),
                    RegistryValueKind.MultiString);
            }

            if (input.ClearAll)
            {
                foreach (var other in domains.GetSubKeyNames())
                    if (!string.Equals(other, input.DomainId, StringComparison.OrdinalIgnoreCase))
                        domains.DeleteSubKeyTree(other);
            }

            domains.SetValue("Default", input.DomainId, RegistryValueKind.String);
        }

        if (machine)
        {
            using var net = cygNet.CreateSubKey("Net", true);
            net.SetValue("Domain", input.DomainId, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// A domain's new address list: the entered addresses, then, without ClearAll, the ones
    /// it already had that are not among them, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> Addresses(IReadOnlyList<string> entered, IEnumerable<string> saved, bool clearAll)
        => clearAll ? entered : entered.Concat(saved).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
