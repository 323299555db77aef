namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// Standard Base64 but without padding and with the alphabet made URI-safe. Both the signing side and the
/// verifier need this exact shape, so it lives in one place where both can reach it.
/// </summary>
internal static class LicenseBase64Url
{
    #region Methods

    public static string Encode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static byte[] Decode(string value)
    {
        // Padding is restored so Convert.FromBase64String accepts the text: length 6 mod 4 is 2,
        // so "==" is added.
        var base64 = value.Replace('-', '+').Replace('_', '/');

        // A remainder of 1 cannot come from Encode and is left for FromBase64String to reject.
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
        }

        return Convert.FromBase64String(base64);
    }

    #endregion
}
