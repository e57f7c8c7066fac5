using System.Text;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// SASL PLAIN payload (RFC 4616): base64 of <c>authzid\0authcid\0password</c>.
/// Shared by SMTP AUTH PLAIN and IMAP AUTHENTICATE PLAIN.
/// </summary>
internal static class SaslPlain
{
	/// <summary>False if the blob is malformed, truncated or does not carry a user name.</summary>
	public static bool TryDecode(string b64, out string user, out string password)
	{
		user = password = "";
		try
		{
			var parts = Encoding.UTF8.GetString(Convert.FromBase64String(b64.Trim())).Split('\0');
			// Exactly three fields are required, so a password containing a NUL is rejected.
			if (parts.Length != 3) return false;
			// The authcid is used, or the authzid when the authcid is empty.
			user = parts[1].Length > 0 ? parts[1] : parts[0];
			password = parts[2];
			return user.Length > 0;
		}
		catch (FormatException) { return false; }
	}
}
