/*
 * Stores named API keys in one file under the user's application data folder, as a JSON dictionary
 * encrypted with AES and written as Base64 text. InitializeApiKeys must run first: it creates the
 * file with two starting entries only when none exists, and GetApiKey and SetKey both throw
 * FileNotFoundException without it. Every read or write decrypts and parses the whole file again,
 * and SetKey rewrites it completely. Encrypt and Decrypt derive the same key and IV from the same
 * passphrase, salt and iteration count, so changing any of these makes existing files unreadable.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;

public class SecureApiKeyManager
{
    private const string EncryptionKey = "YourSecretEncryptionKey";
    private const string ConfigFileName = "apikeys.config";
    
    private static string ConfigFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                     "GalraZo", "Atria", ConfigFileName);

    /// <summary>
    /// An existing file is left untouched, so values changed by SetKey survive later plugin loads.
    /// </summary>
    public static void InitializeApiKeys()
    {
        // Check if the config file exists
        if (!File.Exists(ConfigFilePath))
        {
            // Hardcode the API keys if the file doesn't exist yet
            var apiKeys = new Dictionary<string, string>
            {
                { "SIDKey", "<SID_API_KEY>" },
                { "GumroadAccessToken", "<GUMROAD_ACCESS_TOKEN>" }
            };

            // Convert the dictionary to JSON and encrypt it
            string json = JsonConvert.SerializeObject(apiKeys);
            string encryptedJson = Encrypt(json);

            // Ensure the directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));

            // Write the encrypted JSON to the config file
            File.WriteAllText(ConfigFilePath, encryptedJson);
        }
    }

    public static string GetApiKey(string keyName)
    {
        if (!File.Exists(ConfigFilePath))
        {
            throw new FileNotFoundException("API key configuration file not found.");
        }

        string encryptedJson = File.ReadAllText(ConfigFilePath);
        string json = Decrypt(encryptedJson);

        Dictionary<string, string> apiKeys = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

        // An unknown name returns an empty string rather than throwing, so callers cannot tell an
        // absent key from one stored as empty.
        if (apiKeys.TryGetValue(keyName, out string apiKey))
        {
            return apiKey;
        }

        return "";
    }

    public static void SetKey(string key, string value)
    {
        if (!File.Exists(ConfigFilePath))
        {
            throw new FileNotFoundException("API key configuration file not found.");
        }

        string encryptedJson = File.ReadAllText(ConfigFilePath);
        string json = Decrypt(encryptedJson);

        Dictionary<string, string> apiKeys = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

        // The indexer adds a new name or overwrites an existing value.
        apiKeys[key] = value;

        string newJson = JsonConvert.SerializeObject(apiKeys);
        string newEncryptedJson = Encrypt(newJson);
        File.WriteAllText(ConfigFilePath, newEncryptedJson);
    }

    private static string Encrypt(string clearText)
    {
        // UTF-16 bytes; Decrypt decodes with the same Encoding.Unicode, so both must change
        // together.
        byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);

        using (Aes encryptor = Aes.Create())
        {
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey,
                new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
                10000, HashAlgorithmName.SHA256);

            // Key and IV come from one PBKDF2 byte stream: the first 32 bytes form the 256-bit
            // key, the next 16 the IV, so Decrypt must read them in the same order.
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);

            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(clearBytes, 0, clearBytes.Length);
                    // Closing flushes the final padded block into ms before ToArray reads it.
                    cs.Close();
                }
                clearText = Convert.ToBase64String(ms.ToArray());
            }
        }
        return clearText;
    }

    private static string Decrypt(string cipherText)
    {
        // Turns any spaces back into '+' so text in which '+' became a space still parses;
        // Encrypt's Base64 output contains no spaces.
        cipherText = cipherText.Replace(" ", "+");
        byte[] cipherBytes = Convert.FromBase64String(cipherText);

        using (Aes encryptor = Aes.Create())
        {
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey,
                new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
                10000, HashAlgorithmName.SHA256);

            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);

            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(cipherBytes, 0, cipherBytes.Length);
                    // A wrong key or damaged file typically surfaces here as a
                    // CryptographicException from the padding check when the stream is closed.
                    cs.Close();
                }
                cipherText = Encoding.Unicode.GetString(ms.ToArray());
            }
        }
        return cipherText;
    }
}
