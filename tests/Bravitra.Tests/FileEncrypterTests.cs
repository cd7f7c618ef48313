/*
 * Exercises FileEncrypter on real files in a temporary folder that each test-class instance owns.
 * The tests cover a password-based AES round trip, RSA signing and verification with a newly
 * generated key pair, and packing several files into one encrypted package that is then unpacked.
 * Write and NewKeys put inputs and key XML files under that folder, and Dispose deletes the folder
 * recursively.
 */
using System.Security.Cryptography;
using Bravitra.Utilities.FileEncryption;

namespace Bravitra.Tests;

public sealed class FileEncrypterTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps this instance's files apart from any other run that uses the
    /// same temp directory.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravitra-crypt-" + Guid.NewGuid());
    private readonly FileEncrypter _encrypter = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private string Write(string relativePath, string text)
    {
        string path = Path.Combine(_folder, relativePath);
        // Creates missing parent folders first, so callers can pass nested relative paths such as
        // "release/manifest.json".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private (string Public, string Private) NewKeys()
    {
        string pub = Path.Combine(_folder, "keys", "publicKey.xml"), priv = Path.Combine(_folder, "keys", "privateKey.xml");
        // GenerateNewPair writes both keys to these paths. Callers pass the key file's text where
        // a method takes key text (SignFileWithRSA, VerifySignature) and the path where it takes a
        // path (PackageAndEncrypt, UnpackAndDecrypt).
        _encrypter.GenerateNewPair(pub, priv);
        return (pub, priv);
    }

    [Fact]
    public void Password_RoundTrips_AndAWrongOneDoesNotRecoverTheText()
    {
        // The non-ASCII characters check that text encoding survives encryption and decryption
        // unchanged.
        string plain = Write("notes.txt", "line one\nlínea två");
        string encrypted = Path.Combine(_folder, "out", "notes.enc");

        _encrypter.EncryptAESSingleFileWithPassword(plain, encrypted, "right horse");

        Assert.Equal("line one\nlínea två", _encrypter.DecryptAESSingleFile(encrypted, "right horse"));
        string? wrong = null;
        // A wrong password can either throw CryptographicException or return other text; the test
        // accepts both, as long as the original text does not come back.
        try { wrong = _encrypter.DecryptAESSingleFile(encrypted, "wrong horse"); }
        catch (CryptographicException) { }
        Assert.NotEqual("line one\nlínea två", wrong);
    }

    [Fact]
    public void Signature_Verifies_AndATamperedFileFails()
    {
        var (pub, priv) = NewKeys();
        string file = Write("release/manifest.json", "{\"version\":\"1.2.3\"}");

        string signature = _encrypter.SignFileWithRSA(file, File.ReadAllText(priv));

        Assert.True(_encrypter.VerifySignature(file, signature, File.ReadAllText(pub)));
        // Appending one space changes the file's bytes, so the signature made before must no
        // longer verify.
        File.AppendAllText(file, " ");
        Assert.False(_encrypter.VerifySignature(file, signature, File.ReadAllText(pub)));
    }

    [Fact]
    public void Package_UnpacksSameNamedFilesToTheirFoldersWithTheirHashes()
    {
        var (pub, priv) = NewKeys();
        // Two files share the name readme.txt in different folders, which checks that the package
        // keeps their relative folders instead of colliding on the name.
        string a = Write("data/app/readme.txt", "app notes"), b = Write("data/docs/readme.txt", "read me");
        string package = Path.Combine(_folder, "out", "release.enc");

        _encrypter.PackageAndEncrypt([a, b], package, pub);
        string name = _encrypter.UnpackAndDecrypt(package, priv, Path.Combine(_folder, "unpacked"));

        string dir = Path.Combine(_folder, "unpacked", name);
        // The returned name is the package file name without its extension, and the files are
        // unpacked into a folder of that name.
        Assert.Equal("release", name);
        Assert.Equal(("app notes", "read me"), (File.ReadAllText(Path.Combine(dir, "app", "readme.txt")), File.ReadAllText(Path.Combine(dir, "docs", "readme.txt"))));
        // hashes.txt holds one "relative/path:hash" line per file, with forward slashes and in the
        // order the files were passed in.
        Assert.Equal(new[] { "app/readme.txt:" + _encrypter.ComputeFileHash(a), "docs/readme.txt:" + _encrypter.ComputeFileHash(b) },
            File.ReadAllLines(Path.Combine(dir, "hashes.txt")));
        // Only release.enc is left in the output folder, so packaging leaves no other files beside
        // it.
        Assert.Equal(new[] { "release.enc" }, Directory.GetFileSystemEntries(Path.Combine(_folder, "out")).Select(Path.GetFileName));
    }
}
