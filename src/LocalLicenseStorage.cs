/*
 * Stores one license key in a hidden file under the user's roaming application data folder,
 * XOR-ing its UTF-8 bytes with a fixed repeating key. SaveKey writes the file and GetSavedKey
 * reads it back from the same path. Applying XOR twice with the same key restores the input, so
 * XorTransformToBytes and XorTransform undo each other. Both public methods catch every exception,
 * so saving can fail silently and a failed read returns an empty string.
 */
using System;
using System.IO;
using System.Text;

public static class LocalLicenseStorage
{
    private const string CompanyFolder = "VelsaTo";
    private const string LicenseFileName = "settings.dat";

    private const string CryptoKey = "6ji0!T3%**ZVp&OK/=.\\/lT0Wd7KX|70Ufzv%\\nh,l?yB=%lZI=/+6hSpqiK$403D?yWMA2g@ch'GgOKf4Vi1gTYuX8o;UJXH\"GYULz\"S1z&vfH/FlS7SmBakb$*!:Wr";

    public static string GetSavedKey()
    {
        string filePath = GetLicenseFilePath();
        // A missing file gives the same empty result as a read failure.
        if (!File.Exists(filePath))
            return string.Empty;

        try
        {
            byte[] encryptedBytes = File.ReadAllBytes(filePath);
            string key = XorTransform(encryptedBytes, CryptoKey);
            return key.Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public static void SaveKey(string licenseKey)
    {
        // Blank keys are ignored, which leaves any previously saved file unchanged.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return;

        try
        {
            string companyPath = GetCompanyFolderPath();
            if (!Directory.Exists(companyPath))
                Directory.CreateDirectory(companyPath);

            string filePath = GetLicenseFilePath();

            // On Windows, File.WriteAllBytes throws on an existing hidden file, so the hidden
            // attribute is cleared before overwriting.
            if (File.Exists(filePath))
                File.SetAttributes(filePath, FileAttributes.Normal);

            byte[] encryptedBytes = XorTransformToBytes(licenseKey.Trim(), CryptoKey);
            File.WriteAllBytes(filePath, encryptedBytes);

            File.SetAttributes(filePath, FileAttributes.Hidden);
        }
        catch (Exception)
        {
        }
    }

    private static string GetCompanyFolderPath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The result is <AppData>\<CompanyFolder>\PipingManager.
        return Path.Combine(appData, CompanyFolder, "PipingManager");
    }

    private static string GetLicenseFilePath()
    {
        return Path.Combine(GetCompanyFolderPath(), LicenseFileName);
    }

    private static byte[] XorTransformToBytes(string input, string key)
    {
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        byte[] output = new byte[inputBytes.Length];

        for (int i = 0; i < inputBytes.Length; i++)
        {
            // Key bytes repeat by index modulo the key length; for a 4-byte key, input byte 5 is
            // paired with key byte 1.
            output[i] = (byte)(inputBytes[i] ^ keyBytes[i % keyBytes.Length]);
        }

        return output;
    }

    private static string XorTransform(byte[] inputBytes, string key)
    {
        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        byte[] output = new byte[inputBytes.Length];

        for (int i = 0; i < inputBytes.Length; i++)
        {
            output[i] = (byte)(inputBytes[i] ^ keyBytes[i % keyBytes.Length]);
        }

        // Bytes that are not valid UTF-8 decode to replacement characters instead of throwing.
        return Encoding.UTF8.GetString(output);
    }
}
