/*
 * Checks and writes patch files inside a client folder. Verify checks an RSA signature over data
 * against a public key embedded in the assembly. Store compares downloaded bytes with their
 * manifest entry's size and SHA-256, writes them to a temporary file and swaps that into place.
 * Matches tells whether a file on disk already equals its entry. Store and Matches both map entry
 * paths through Resolve, which allows only a fixed set of relative paths and refuses any that
 * leave the root or pass through a link.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

public static class Guard
{
    public static void Store(string root, PatchFile file, byte[] data, bool backup)
    {
        using(SHA256 hash = SHA256.Create()) {
            // Size and hash are checked before anything touches disk, so bad data never replaces a
            // file. The hash is compared as lowercase hex with no dashes.
            if(data.LongLength != file.size || BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != file.sha256.ToLowerInvariant()) throw new IOException("La descarga no coincide con el parche: " + file.path);
        }
        string destination = Resolve(root, file.path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // The backup name has a UTC timestamp plus 8 hex characters. Because overwrite is false, a
        // name collision throws rather than losing an older backup.
        if(backup && File.Exists(destination)) File.Copy(destination, destination + "." + DateTime.UtcNow.ToString("yyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bak", false);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".download";
        try {
            File.WriteAllBytes(temporary, data);
            // Repeats the path and link checks after the temporary write, so a link that appeared
            // since the first check stops the swap.
            Resolve(root, file.path);
            // File.Replace gets a null backup name, since any backup was already copied above.
            if(File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
        } finally {
            // A temporary file is left here only if the write or swap failed, and it is removed.
            if(File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static string Resolve(string root, string path)
    {
        // Rejects backslashes, colons, leading slashes and empty, dot, or dot-dot segments.
        // Segments ending in a space or dot are also refused, so "system/../x" and "system//x"
        // both fail.
        if(string.IsNullOrWhiteSpace(path) || path.Contains("\\") || path.Contains(":") || path.StartsWith("/") || path.Split('/').Any(delegate(string x) { return x == ".." || x == "." || x.Length == 0 || x.EndsWith(" ") || x.EndsWith("."); })) throw new InvalidDataException("Ruta de archivo no permitida.");
        // 7 is the length of "system/", so "system/a.ini" passes but "system/a/b.ini" does not.
        bool clientFile = path.StartsWith("system/", StringComparison.Ordinal) && !path.Substring(7).Contains("/");
        bool gameGuard = path.StartsWith("system/GameGuard/", StringComparison.Ordinal) && !path.Substring(17).Contains("/");
        bool chatFont = path == "systextures/ChatFont12.utx" || path == "systextures/ChatFont16.utx";
        // The pattern allows sp_32b_ or sp_256_ with 01 to 11, e.g. "systextures/sp_256_11.bmp".
        bool loginAssets = path == "maps/lobby.unr" || path == "systextures/LegadoLogin.utx" || path == "systextures/L2Font-e.utx" || path == "systextures/l2font.utx" || path == "systextures/LegadoBanners.utx" || Regex.IsMatch(path, @"^systextures/sp_(32b|256)_(0[1-9]|1[01])\.bmp$");
        if(!clientFile && !chatFont && !gameGuard && !loginAssets) throw new InvalidDataException("El parche solo puede actualizar los archivos del cliente y las fuentes autorizadas.");
        string combined = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // Appending a separator stops a sibling folder sharing the root's prefix, such as
        // "C:\Game2" for root "C:\Game", from passing.
        if(!combined.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ruta fuera del cliente.");
        // Walks up from the target toward the root and refuses any existing file or folder on the
        // way that is a reparse point.
        for(string item = combined; item != null && item.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase); item = Path.GetDirectoryName(item)) {
            if((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("No se actualizan enlaces de archivos o carpetas.");
        }
        return combined;
    }

    public static string Hash(string path)
    {
        using(FileStream file = File.OpenRead(path)) using(SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    public static bool Matches(string root, PatchFile f)
    {
        string path = Resolve(root, f.path);
        // The size is checked first, so a file of the wrong length is never hashed.
        return File.Exists(path) && new FileInfo(path).Length == f.size && Hash(path).Equals(f.sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static void Verify(byte[] data, byte[] signature)
    {
        using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            using(Stream key = typeof(Guard).Assembly.GetManifestResourceStream("publica.xml"))
                using(StreamReader reader = new StreamReader(key))
                    rsa.FromXmlString(reader.ReadToEnd());
            // RSACryptoServiceProvider verifies with PKCS#1 v1.5 padding over a SHA-256 digest.
            if(!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("La firma del parche no es valida. No se modifico ningun archivo.");
        }
    }
}
