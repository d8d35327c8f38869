/*
 * Extracts one of three embedded helper executables into a folder, naming the copy after the
 * SHA-256 of its bytes, and reuses an existing copy only when its content hash still matches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

public static class ClientAssets
{
    public static bool Installed { get { return false; } }
    public static string Helper(string name, string folder, string prefix, bool uppercase = false)
    {
        if (name != "RgbAgent.exe" && name != "RgbAdmin.exe" && name != "ColorAgent.exe") throw new ArgumentException("Onbekend hulpprogramma."); ClientUpdates.SafePath(folder);
        Directory.CreateDirectory(folder); byte[] bytes; using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (MemoryStream memory = new MemoryStream()) { if (stream == null) throw new Exception("Hulpprogramma ontbreekt. Werk de app bij."); stream.CopyTo(memory); bytes = memory.ToArray(); }
        // BitConverter yields uppercase hex with dashes; after stripping dashes it is lowered
        // unless uppercase is asked for. The case only changes the file name, since the later
        // check ignores case.
        string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); if (!uppercase) hash = hash.ToLowerInvariant();
        // With prefix "p-" the name becomes "p-" plus 64 hex characters plus ".exe".
        string path = Path.Combine(folder, prefix + hash + ".exe"); ClientUpdates.SafePath(path);
        // An existing file is never overwritten: a hash mismatch throws. CreateNew also fails if
        // another writer creates the file first.
        if (File.Exists(path)) { if (!ClientUpdates.Hash(path).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new Exception("Hulpprogramma is gewijzigd."); }
        else using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length);
        return path;
    }
}
