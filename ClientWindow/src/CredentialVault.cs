/*
 * Keeps one remembered username and password in a file inside the profile folder, encrypted with
 * Windows DPAPI for the current user plus entropy that includes the origin. The constructor fixes
 * the file path and entropy once. Read, Save and Clear each pass that path through
 * ClientUpdates.SafePath before touching the file. Save serializes to JSON, encrypts the bytes and
 * swaps them in through a temporary file, and Read reverses these steps. Validate applies the same
 * limits on both sides, and plaintext buffers are zeroed after use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Bewaart een versleutelde, onthouden aanmelding in de profielmap.</summary>
public sealed class CredentialVault
{
    private readonly string path;
    private readonly byte[] entropy;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public sealed class Login { public string username; public string password; }

    public CredentialVault(string profile, string origin)
    {
        Check(profile);
        Directory.CreateDirectory(profile);
        Check(profile);
        path = Path.Combine(profile, "Aanmelding.bin");
        // The origin becomes part of the entropy, so a file saved for one origin will not decrypt
        // under another.
        entropy = Encoding.UTF8.GetBytes("BelveTro remembered login v1 " + origin);
    }

    private static void Check(string file) { ClientUpdates.SafePath(file); }

    public object Read()
    {
        Check(path);
        // A missing file gives an empty pair, the same shape a successful read returns.
        if (!File.Exists(path)) return new { username = "", password = "" };
        // The file is rejected before it is loaded into memory, since the 32 and 128 character
        // limits keep a genuine file far below 8192 bytes.
        if (new FileInfo(path).Length > 8192) throw new InvalidOperationException("Opgeslagen aanmelding is ongeldig.");
        byte[] encrypted = File.ReadAllBytes(path), plain = null;
        try
        {
            // A different Windows user or different origin entropy throws CryptographicException,
            // which becomes an empty pair. A file that decrypts but fails Validate still throws.
            plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            Login value = json.Deserialize<Login>(Encoding.UTF8.GetString(plain));
            Validate(value);
            return new { username = value.username, password = value.password };
        }
        catch (CryptographicException) { return new { username = "", password = "" }; }
        finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
    }

    public void Save(string username, string password)
    {
        Login value = new Login { username = username, password = password };
        Validate(value);
        Check(path);
        byte[] plain = Encoding.UTF8.GetBytes(json.Serialize(value));
        try
        {
            byte[] encrypted = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            // The random name lets concurrent saves avoid each other, and the file at path is only
            // ever the old or the new complete blob.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace needs an existing destination, so the first save moves the file
            // instead.
            try { File.WriteAllBytes(tmp, encrypted); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        finally { Array.Clear(plain, 0, plain.Length); }
    }

    public void Clear() { Check(path); if (File.Exists(path)) File.Delete(path); }

    /// <summary>
    /// The username must be non-blank and at most 32 characters, and the password non-empty and at
    /// most 128. Neither may contain a NUL character, so a username of three spaces is rejected.
    /// </summary>
    private static void Validate(Login value)
    {
        if (value == null || string.IsNullOrWhiteSpace(value.username) || value.username.Length > 32 ||
            string.IsNullOrEmpty(value.password) || value.password.Length > 128 ||
            value.username.IndexOf('\0') >= 0 || value.password.IndexOf('\0') >= 0)
            throw new InvalidOperationException("Ongeldige opgeslagen aanmelding.");
    }
}
