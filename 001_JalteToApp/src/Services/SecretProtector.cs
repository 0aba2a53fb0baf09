using System.Security.Cryptography;
using System.Text;

namespace JalteTo.Core.Security;

/// <summary>
/// Keeps secrets (API keys, tokens, passwords) protected on this PC: Windows DPAPI scoped to the
/// current user, stored as base64. A protected value can only be read back by the same Windows
/// account on the same machine, so a copied settings file carries no usable key.
/// </summary>
public static class SecretProtector
{
    // Ties the protected bytes to this app, so another program of the same user can't read them
    // with a bare Unprotect call.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalteTo.SecretProtector");

    /// <summary>The protected, base64 form of <paramref name="plain"/>; empty stays empty.</summary>
    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>The plain text of a value made by <see cref="Protect"/>. Empty when there is none or
    /// when it can't be read here (another user or PC, or damaged text).</summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return ""; }
    }
}
