using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JalteTo.Core.Community;

/// TOTP — one-time passwords from a shared secret, so a stolen admin password is not enough. RFC
/// 6238 / 4226: HMAC-SHA1 over a 30-second counter, dynamically truncated to six digits. It is the
/// same algorithm Google Authenticator and every other authenticator app uses, so any of them can
/// hold the secret once it is scanned into the setup URI below. No extra NuGet — SHA1 and our own
/// Base32 are all this needs.
public static class Totp
{
    public const int Digits = 6;

    /// The length of one code's time slot.
    public static readonly TimeSpan Step = TimeSpan.FromSeconds(30);

    /// A fresh shared secret, Base32 — what the authenticator app is seeded with.
    public static string NewSecret() => Base32.Encode(RandomNumberGenerator.GetBytes(20));

    /// The six-digit code for a moment, given the shared secret.
    public static string Code(string base32Secret, DateTimeOffset at) =>
        CodeAt(Base32.Decode(base32Secret), at.ToUnixTimeSeconds() / (long)Step.TotalSeconds);

    /// True when `code` matches the current 30-second window, or an adjacent one when `window` is
    /// non-zero — the admin may read the code a few seconds after generating it, and may be a few
    /// seconds out of sync with this clock.
    public static bool Verify(string base32Secret, string? code, DateTimeOffset now, int window = 1)
    {
        // Non-digits such as spaces are stripped first, so "123 456" is accepted.
        var supplied = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (supplied.Length != Digits) return false;

        byte[] key;
        // A secret that does not decode counts as a failed code rather than an error.
        try { key = Base32.Decode(base32Secret); }
        catch (FormatException) { return false; }

        var counter = now.ToUnixTimeSeconds() / (long)Step.TotalSeconds;
        var matched = false;
        // Every window is checked without stopping early so timing does not reveal which offset
        // matched; window 1 accepts three codes.
        for (var offset = -window; offset <= window; offset++)
            matched |= CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(CodeAt(key, counter + offset)),
                Encoding.ASCII.GetBytes(supplied));
        return matched;
    }

    /// The otpauth URI an authenticator app scans as a setup code. Every part is escaped —
    /// the issuer can hold a space and the account is an email address.
    public static string SetupUri(string base32Secret, string account, string issuer = "JalteTo Admin") =>
        "otpauth://totp/" + Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account) +
        "?secret=" + base32Secret + "&issuer=" + Uri.EscapeDataString(issuer) +
        "&algorithm=SHA1&digits=6&period=30";

    /// HMAC-SHA1 over the big-endian counter, then RFC 4226 §5.3's dynamic truncation: the low
    /// four bits of the last digest byte pick an offset, four bytes from there give 31 bits, mod 10^6.
    private static string CodeAt(byte[] key, long counter)
    {
        var message = BitConverter.GetBytes(counter);
        // RFC 4226 needs the counter as eight big-endian bytes; BitConverter follows machine
        // order.
        if (BitConverter.IsLittleEndian) Array.Reverse(message);

        using var hmac = new HMACSHA1(key);
        var hash = hmac.ComputeHash(message);

        // The last nibble is at most 15, and 15 + 3 = 18 stays inside SHA-1's 20-byte digest.
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24)
                  | (hash[offset + 1] << 16)
                  | (hash[offset + 2] << 8)
                  |  hash[offset + 3];

        // D6 keeps leading zeros, e.g. 42 → "000042".
        return (value % 1_000_000).ToString("D6");
    }
}

/// RFC 4648 Base32 — the unpadded alphabet authenticator apps take as the `secret` parameter.
public static class Base32
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;

        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;

            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // Leftover bits are left-aligned and zero-padded; 20 bytes = 160 bits encode to exactly 32
        // characters with none left.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// Forgiving on input — the user may retype a secret with spaces, dashes, or lower case in it.
    /// Throws FormatException on a character outside the alphabet.
    public static byte[] Decode(string? text)
    {
        var clean = new string((text ?? "").ToUpperInvariant()
            .Where(c => c != ' ' && c != '-' && c != '=').ToArray());

        // An empty secret would give a zero-length key, so it is rejected rather than decoded.
        if (clean.Length == 0) throw new FormatException("Empty secret.");

        var output = new System.Collections.Generic.List<byte>();
        int buffer = 0, bits = 0;

        foreach (var ch in clean)
        {
            var index = Alphabet.IndexOf(ch);
            if (index < 0) throw new FormatException("Not Base32.");

            buffer = (buffer << 5) | index;
            bits += 5;

            // Trailing bits that do not fill a byte are dropped, matching how Encode pads them.
            if (bits >= 8)
            {
                output.Add((byte)((buffer >> (bits - 8)) & 255));
                bits -= 8;
            }
        }

        return output.ToArray();
    }
}
