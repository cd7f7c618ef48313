using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Bravitra.Utilities.FileEncryption
{
    public class FileEncrypter
    {
        public FileEncrypter() { }

        public const string VERSION = "0.1.1";

        public const string PublicKeyDefaultPath = "publicKey.xml";
        public const string PrivateKeyDefaultPath = "privateKey.xml";

        public string ComputeFileHash(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                var hashBytes = sha.ComputeHash(stream);
                // 32 hash bytes become 64 lowercase hex characters, e.g. bytes 0xAB, 0x01 give
                // "ab01".
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }

        // Create a manifest of hashes for all files
        public string CreateHashManifest(List<string> files, string baseFolder, string outputFolder)
        {
            // Any existing hashes.txt in outputFolder is overwritten. Each line is
            // "relative/path:hexhash".
            string manifestPath = Path.Combine(outputFolder, "hashes.txt");
            using (var writer = new StreamWriter(manifestPath))
            {
                foreach (var file in files)
                {
                    // Separators are normalised to '/' so manifest lines look the same whatever
                    // the local separator is.
                    string relativePath = Path.GetRelativePath(baseFolder, file).Replace("\\", "/");
                    string hash = ComputeFileHash(file);
                    writer.WriteLine($"{relativePath}:{hash}");
                }
            }
            return manifestPath;
        }

        public void EncryptAESSingleFileWithPassword(string inputPath, string outputPath, string password)
        {
            string dir = "";

            // Säkerställ att mappen för filen den läser från finns...
            //  men om värdet på inputPath bara är en fil utan directory, utgå från programmets baskatalog
            dir = Path.GetDirectoryName(inputPath);
            if (!string.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    // Om den inte finns: skapa mappen
                    Directory.CreateDirectory(dir);
                }
            }
            else
            {
                inputPath = Path.Combine(AppContext.BaseDirectory.ToString(), inputPath);
            }
             
            // Säkerställ att filmappen den skriver till finns...
            //  men om värdet på outputPath bara är en fil utan directory, utgå från programmets baskatalog
            dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    // Om den inte finns: skapa mappen
                    Directory.CreateDirectory(dir);
                }
            }
            else
            {
                outputPath = Path.Combine(AppContext.BaseDirectory.ToString(), outputPath);
            }

            
            // A fresh 16-byte salt per call, so the same password yields a different key for every
            // file.
            byte[] salt = RandomNumberGenerator.GetBytes(16); // för PBKDF2


            using (Aes aes = Aes.Create())
            {

                // Key should derive a  32-byte AES key from  the password and salt
                var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
                var key = pbkdf2.GetBytes(32); // 32 byte = 256-bit AES
                aes.Key = key;

                // IV Should randomize the IV so data is different every encryption
                aes.GenerateIV();

                // Output layout: [16 bytes salt][16 bytes IV][ciphertext]. DecryptAESSingleFile
                // slices at exactly these offsets.
                using (var fsOut = new FileStream(outputPath, FileMode.Create))
                {
                    // Write salt and IV at the start of the file so they can be used for decryption
                    fsOut.Write(salt);
                    fsOut.Write(aes.IV);

                    using (var cs = new CryptoStream(fsOut, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        // The input is read and written as text, so what round-trips is the
                        // decoded string, which DecryptAESSingleFile returns.
                        sw.Write(File.ReadAllText(inputPath));
                    }
                }
            }

        }

        public string DecryptAESSingleFile(string inputPath, string password)
        {

            // Säkerställ att mappen för filen den läser från finns...
            //  men om värdet på inputPath bara är en fil utan directory, utgå från programmets baskatalog
            string dir = "";
            dir = Path.GetDirectoryName(inputPath);
            if (!string.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    // Om den inte finns: skapa mappen
                    Directory.CreateDirectory(dir);
                }
            }
            else
            {
                inputPath = Path.Combine(AppContext.BaseDirectory.ToString(), inputPath);
            }

            // A file shorter than 32 bytes makes the range slices below throw.
            var allBytes = File.ReadAllBytes(inputPath);

            byte[] salt = allBytes[0..16];
            byte[] iv = allBytes[16..32];
            byte[] cipherText = allBytes[32..];

            var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
            // A wrong password normally surfaces as a CryptographicException from padding removal
            // during ReadToEnd.
            var key = pbkdf2.GetBytes(32); // same 256-bit AES key derivation

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                using (var ms = new MemoryStream(cipherText))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public void GenerateNewPair(
                    string PublicKeyPath = PublicKeyDefaultPath,
                    string PrivateKeyPath = PrivateKeyDefaultPath
                    )
        {
            string dir = "";

            // Säkerställ att mappen som nycklarna i xml ska sparas till finns...
            //  men om värdet på sökvägen bara är en fil utan directory, utgå från programmets baskatalog
            dir = Path.GetDirectoryName(PublicKeyPath);
            if (!string.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    // Om den inte finns: skapa mappen
                    Directory.CreateDirectory(dir);
                }
            }
            else
            {
                PublicKeyPath = Path.Combine(AppContext.BaseDirectory.ToString(), PublicKeyPath);
            }

            dir = Path.GetDirectoryName(PrivateKeyPath);
            if (!string.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    // Om den inte finns: skapa mappen
                    Directory.CreateDirectory(dir);
                }
            }
            else
            {
                PrivateKeyPath = Path.Combine(AppContext.BaseDirectory.ToString(), PrivateKeyPath);
            }

            // 2048-bit key. With OAEP-SHA256 it can encrypt at most 256 - 2*32 - 2 = 190 bytes,
            // which covers the 48-byte key+IV in PackageAndEncrypt.
            using (RSA rsa = RSA.Create(2048))
            {
                // Exportera privat och publik nyckel
                string publicKey = rsa.ToXmlString(false);  // Exclusive Public Key
                string privateKey = rsa.ToXmlString(true);  // Public and Private Key

                // Existing files at either path are overwritten. The private XML also contains the
                // public part.
                File.WriteAllText(PublicKeyPath, publicKey); // Save public key
                File.WriteAllText(PrivateKeyPath, privateKey); // Save private key
            }






            return;
        }

        /// <summary>
        /// Signs the file with private RSA key. returns filepath of the newly created signature
        /// </summary>
        /// <param name="filePath">File to be signed</param>
        /// <param name="privateKeyXml">Secret key, used for signing. Does not work as public key</param>
        /// <exception cref="FileNotFoundException">When the file to be signed is not found</exception>
        public string SignFileWithRSA(string filePath, string privateKeyXml)
        {
            string dir = "";

        // Säkerställ att mappen för filen den läser från finns...
        //  men om värdet på filePath bara är en fil utan directory, utgå från programmets baskatalog
                dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    if (!Directory.Exists(dir))
                    {
                        // Om den inte finns: skapa mappen
                        Directory.CreateDirectory(dir);
                    }
                }
                else
                {
                    // A bare file name is resolved against AppContext.BaseDirectory.
                    filePath = Path.Combine(AppContext.BaseDirectory.ToString(), filePath);
                }


            if (!File.Exists(filePath))
                throw new FileNotFoundException("Filen som ska signeras hittades inte.", filePath);

            // compute sha256 hash from file
            byte[] hash = SHA256.HashData(File.ReadAllBytes(filePath));

            using (RSA rsa = RSA.Create())
            {
                // Importera den privata nyckeln. Denna behövs göra signeringen
                rsa.FromXmlString(privateKeyXml);

                // Signera hashen med den privata nyckeln
                //  RSASignaturePadding.Pss (Probabilistic Signature Scheme) innebär att signaturen alltid
                //      ser unik ut även för samma data och HASH-funktion
                byte[] signature = rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

                // spara signaturen till en file som slutar med .sig -extension.
                string signaturePath = Path.ChangeExtension(filePath, ".sig");
                File.WriteAllBytes(signaturePath, signature);
                return signaturePath;
            }

        }

        /// <summary>
        /// Verifies the data integrity of a file using its signature
        /// </summary>
        /// <param name="filePath">Path of the file that was signed</param>
        /// <param name="signaturePath">Path of the signature created during signing process</param>
        /// <param name="publicKeyXml">Public key used to match the key signed with private key during signing process</param>
        public bool VerifySignature(string filePath, string signaturePath, string publicKeyXml)
        {
            byte[] dataBytes = File.ReadAllBytes(filePath);
            byte[] signature = File.ReadAllBytes(signaturePath);

            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);

                byte[] hash = SHA256.HashData(dataBytes);

                // Returns false on a mismatched file, signature or key. Malformed key XML throws
                // instead.
                return rsa.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
        }

        public void PackageAndEncrypt(List<string> files, string outputFileName = "",
           string publicKeyPath = FileEncrypter.PublicKeyDefaultPath)
        {

            // A GUID keeps default names unique between calls.
            if (string.IsNullOrWhiteSpace(outputFileName))
                outputFileName = "Encrypted File " + Guid.NewGuid().ToString() + ".enc";



            // Implement fallback path integrity
            string dirPath = Path.GetDirectoryName(outputFileName);
            // A bare file name puts the package in AppContext.BaseDirectory.
            if (string.IsNullOrWhiteSpace(dirPath))
            {
                dirPath = AppContext.BaseDirectory;
            }

            Directory.CreateDirectory(dirPath);
            string outputPath = Path.Combine(dirPath, Path.GetFileName(outputFileName));




            // The temp folder sits next to the output and is removed only in step 6, so an
            // exception before then leaves it behind.
            string tempFolder = Path.Combine(Path.GetDirectoryName(outputPath), "temp_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);

            string dataEncPath = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(outputFileName) + ".data");
            string keyEncPath = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(outputFileName) + ".key");
            // Computed before the manifest is appended, so the manifest's own folder does not
            // affect the base.
            string baseFolder = GetCommonBaseFolder(files);
            // 1. Create Manifest
            string manifestPath = CreateHashManifest(files, baseFolder, tempFolder);
            // The manifest is added to a copy, so the caller's list stays as given.
            files = [.. files, manifestPath];

            // 2. Start ZIP with the files
            string zipPath = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(outputFileName) + ".zip");
            using (FileStream zipStream = new(zipPath, FileMode.Create))
            using (ZipArchive archive = new(zipStream, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Missing files are skipped. Entries are named by the path relative to the base
                    // folder, as the manifest records it, and the manifest by its own name at the
                    // root, so a file of that name in the base folder itself is refused.
                    string entryName = file == manifestPath ? Path.GetFileName(file) : Path.GetRelativePath(baseFolder, file).Replace("\\", "/");
                    if (file != manifestPath && string.Equals(entryName, Path.GetFileName(manifestPath), StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException($"'{file}' has the manifest's name.", nameof(files));
                    if (File.Exists(file))
                        archive.CreateEntryFromFile(file, entryName);
                }
            }

            // 3. Encrypt .zip with AES
            byte[] aesKey, aesIv;
            byte[] encryptedZip;

            using (Aes aes = Aes.Create())
            {
                // Aes.Create defaults to a 256-bit key (32 bytes) and a 16-byte IV.
                // UnpackAndDecrypt relies on exactly these sizes.
                aesKey = aes.Key;
                aesIv = aes.IV;

                using (FileStream fsSrc = File.OpenRead(zipPath))
                using (MemoryStream msEnc = new())
                using (CryptoStream cs = new(msEnc, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    fsSrc.CopyTo(cs);
                    // The final padded block is written only here. Reading msEnc before this would
                    // miss it.
                    cs.FlushFinalBlock();
                    // The whole encrypted archive is held in memory.
                    encryptedZip = msEnc.ToArray();
                }
            }

            File.WriteAllBytes(dataEncPath, encryptedZip);

            // 4. Crypt AES key + IV with RSA
            byte[] encryptedAesParams;
            using (RSA rsa = RSA.Create())
            {
                string publicKey = File.ReadAllText(publicKeyPath);
                rsa.FromXmlString(publicKey);

                // Order is key then IV: 32 + 16 = 48 bytes. UnpackAndDecrypt splits at offset 32
                // in the same order.
                byte[] combined = new byte[aesKey.Length + aesIv.Length];
                Buffer.BlockCopy(aesKey, 0, combined, 0, aesKey.Length);
                Buffer.BlockCopy(aesIv, 0, combined, aesKey.Length, aesIv.Length);

                encryptedAesParams = rsa.Encrypt(combined, RSAEncryptionPadding.OaepSHA256);
            }

            File.WriteAllBytes(keyEncPath, encryptedAesParams);

            // 5. Package final zip: data + key
            using (FileStream finalZip = new(outputPath, FileMode.Create))
            using (ZipArchive archive = new(finalZip, ZipArchiveMode.Create))
            {
                // The outer zip holds "<name>.data" and "<name>.key". UnpackAndDecrypt finds them
                // by these extensions.
                archive.CreateEntryFromFile(dataEncPath, Path.GetFileName(dataEncPath));
                archive.CreateEntryFromFile(keyEncPath, Path.GetFileName(keyEncPath));
            }

            // 6. Adiós temp
            Directory.Delete(tempFolder, true);
        }

        private static string GetCommonBaseFolder(IEnumerable<string> files)
        {
            // Example: C:\a\b\x.txt and C:\a\c\y.txt give C:\a. With one file, the result is
            // its folder.
            var paths = files.Select(p => Path.GetFullPath(p)).ToArray();
            if (paths.Length == 0)
                return AppContext.BaseDirectory; // standardfallback

            // Ta den första filens mapp som referens
            var roots = Path.GetDirectoryName(paths[0])!.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);

            // Kolla vilka segment som matchar hos alla filer
            int sharedLength = roots.Length;
            for (int i = 1; i < paths.Length; i++)
            {
                var parts = paths[i].TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
                sharedLength = Math.Min(sharedLength, parts.Length);
                for (int j = 0; j < sharedLength; j++)
                {
                    // Case-insensitive, matching Windows path comparison.
                    if (!string.Equals(roots[j], parts[j], StringComparison.OrdinalIgnoreCase))
                    {
                        sharedLength = j;
                        break;
                    }
                }
                if (sharedLength == 0) break; // Ingen gemensam root alls
            }

            string commonPath = string.Join(Path.DirectorySeparatorChar, roots.Take(sharedLength));

            // Fallback om inget gemensamt hittades (t.ex. olika enheter, C:\ och D:\)
            if (string.IsNullOrEmpty(commonPath))
                commonPath = Path.GetPathRoot(paths[0]) ?? AppContext.BaseDirectory;

            return commonPath;
        }





        public string UnpackAndDecrypt(string finalZipPath, string privateKeyPath, string outputFolder)
        {
            // Strips up to two extensions: "pkg.enc.zip" and "pkg.enc" both give "pkg".
            string baseName = Path.GetFileNameWithoutExtension(
                Path.GetFileNameWithoutExtension(finalZipPath)); // fixar .enc.zip

            string tempFolder = Path.Combine(outputFolder, "temp_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);

            ZipFile.ExtractToDirectory(finalZipPath, tempFolder);

            string dataPath = Directory.GetFiles(tempFolder, "*.data").FirstOrDefault();
            string keyPath = Directory.GetFiles(tempFolder, "*.key").FirstOrDefault();
            // Returns null when either entry is absent, after deleting the temp folder.
            if (dataPath == null || keyPath == null)
            {   
                Directory.Delete(tempFolder, true);
                return null;
            }

            byte[] encKey, encIv;
            using (RSA rsa = RSA.Create())
            {
                string privateKey = File.ReadAllText(privateKeyPath);
                rsa.FromXmlString(privateKey);

                byte[] encAesParams = File.ReadAllBytes(keyPath);
                byte[] combined = rsa.Decrypt(encAesParams, RSAEncryptionPadding.OaepSHA256);

                // The split must mirror PackageAndEncrypt: 32 key bytes first, then 16 IV bytes.
                encKey = new byte[32];
                encIv = new byte[16];
                Buffer.BlockCopy(combined, 0, encKey, 0, 32);
                Buffer.BlockCopy(combined, 32, encIv, 0, 16);
            }

            string zipOut = Path.Combine(outputFolder, baseName + ".decrypted.zip");

            using (Aes aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = encIv;

                using (FileStream fs = File.OpenRead(dataPath))
                using (FileStream fsOut = new(zipOut, FileMode.Create))
                using (CryptoStream cs = new(fs, aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    cs.CopyTo(fsOut);
                }
            }

            string extractFolder = Path.Combine(outputFolder, baseName);
            // This overload throws if a file it would write already exists in
            // outputFolder/baseName.
            ZipFile.ExtractToDirectory(zipOut, extractFolder);

            // Clean reassembled Encrypted Package and all files within that remains from decryption
            Directory.Delete(tempFolder, true);
            File.Delete(zipOut);

            // Returns the base name only. The files are under outputFolder/baseName.
            return baseName;

        }

    }
}
