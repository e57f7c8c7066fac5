using System.Text;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// The mailbox naming of the IMAP standard (RFC 3501 §5.1.3): printable ASCII stays as it is, everything else
/// goes UTF-16 big-endian, Base64 with <c>,</c> instead of <c>/</c>, between <c>&amp;</c> … <c>-</c>.
/// </summary>
public static class Mutf7
{
    public static string Encode(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            // Printable ASCII 0x20–0x7E is copied as is, except '&', which becomes "&-".
            if (c is >= ' ' and <= '~')
            {
                if (c == '&') sb.Append("&-"); else sb.Append(c);
                i++;
            }
            else
            {
                int start = i;
                while (i < s.Length && (s[i] < ' ' || s[i] > '~')) i++; // non-ASCII as a run
                string b64 = Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(s[start..i])).TrimEnd('=').Replace('/', ',');
                sb.Append('&').Append(b64).Append('-');
            }
        }
        return sb.ToString();
    }

    public static string Decode(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            if (c != '&') { sb.Append(c); i++; continue; }
            if (i + 1 < s.Length && s[i + 1] == '-') { sb.Append('&'); i += 2; continue; }

            int end = i + 1;
            while (end < s.Length && s[end] != '-') end++;
            string b64 = s[(i + 1)..end].Replace(',', '/');
            // Padding is restored. A length % 4 of 1 is never produced by Encode and is left
            // unpadded.
            switch (b64.Length % 4) { case 2: b64 += "=="; break; case 3: b64 += "="; break; }
            try { sb.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(b64))); }
            catch { sb.Append(s, i, Math.Min(end + 1, s.Length) - i); }
            // A run with no closing '-' ends at the end of the string.
            i = end < s.Length ? end + 1 : end;
        }
        return sb.ToString();
    }
}
