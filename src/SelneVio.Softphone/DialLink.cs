namespace SelneVio.Softphone;

/// <summary>
/// Parses a click-to-call link into the party it names: <c>tel:+33612345678</c>,
/// <c>callto:alice</c> or <c>sip:alice@pbx</c>, including the escaped forms real links carry
/// (<c>callto://%2B33612345678</c>, <c>tel:06%2012%2034%2056%2078</c>). The result is what
/// <see cref="SoftphoneEngine.DialAsync"/> takes, so a link and the dial pad are one path.
/// </summary>
/// <remarks>
/// A click on a web page says "make a call", and that is all. No domain the user has not approved,
/// no extra payload fields they did not dial, and nothing that reaches past the local softphone
/// (SIP headers could carry registration or routing overrides, so sip and sips accept the
/// target and nothing else).
/// </remarks>
public static class DialLink
{
    /// <summary>The schemes a click-to-call link may use, in the order they are registered.</summary>
    public static IReadOnlyList<string> Schemes { get; } = ["tel", "callto", "sip", "sips"];

    // Longer than any address can be; past it is not a dialable target, it is an attack on the pad.
    private const int MaxLength = 512;

    /// <summary>Whether the text is a click-to-call link at all; the cheap test a caller runs first.</summary>
    public static bool IsLink(string? text)
    {
        // Quotes are trimmed because a shell or registry launch may pass the link quoted.
        var value = text?.Trim().Trim('"');
        return !string.IsNullOrEmpty(value) && Schemes.Any(s => value.StartsWith(s + ":", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The party a link names, ready to dial. Control characters in it are a rejection, not a
    /// cleanup: an encoded line break is not something to launder into a plausible target.
    /// </summary>
    public static bool TryParse(string? link, out string target)
    {
        target = "";
        var input = link?.Trim().Trim('"').Trim();
        // The length cap is checked before unescaping, so a huge input is never decoded.
        if (string.IsNullOrEmpty(input) || input.Length > MaxLength)
        {
            return false;
        }

        // A separator at index 0 means no scheme, and a missing one gives -1; both are rejected.
        var separator = input.IndexOf(':');
        if (separator <= 0)
        {
            return false;
        }

        var scheme = input[..separator].ToLowerInvariant();
        string body;
        try
        {
            // Malformed percent escapes are a rejection rather than a pass-through of raw text.
            body = Uri.UnescapeDataString(input[(separator + 1)..]);
        }
        catch (UriFormatException)
        {
            return false;
        }

        // Checked after unescaping, so "%0A" is caught as the line break it decodes to.
        if (body.Any(char.IsControl))
        {
            return false;
        }

        if (scheme is "sip" or "sips")
        {
            // Everything after '?' (SIP headers) and ';' (URI parameters) is dropped; only the address is kept.
            var address = body.Split('?')[0].Split(';')[0].Trim();
            if (address.Length == 0 || address.Any(char.IsWhiteSpace))
            {
                return false;
            }

            target = scheme + ":" + address;
            return true;
        }

        if (scheme is not ("tel" or "callto"))
        {
            return false;
        }

        // tel and callto: one host part, uri-parameters and query stripped.
        var spec = body.TrimStart('/').Split(';')[0].Split('?')[0].Trim();
        if (spec.Contains('@'))
        {
            // A user or peer URI rather than a telephone number: normalize to a sip uri.
            if (spec.Any(char.IsWhiteSpace))
            {
                return false;
            }

            target = "sip:" + spec;
            return true;
        }

        // A telephone number: the characters a written number legitimately uses, nothing else.
        var number = new System.Text.StringBuilder(spec.Length);
        foreach (var c in spec)
        {
            // A '+' counts only as the first kept character: "+33 6" passes, "33+6" is rejected.
            if (char.IsAsciiDigit(c) || c is '#' or '*' || (c == '+' && number.Length == 0))
            {
                number.Append(c);
            }
            else if (c is not (' ' or '.' or '-' or '(' or ')' or '\u00A0'))
            {
                return false;
            }
        }

        // A lone "+" has no digits to dial.
        if (number.Length == 0 || number.ToString() == "+")
        {
            return false;
        }

        target = number.ToString();
        return true;
    }
}
