/*
 * Writes the current Setting values to Settings.config in the app's local data folder and reads
 * them back as JSON text. Both directions pass the text through EncryptionHelper using the key and
 * iv fields. save2File builds a fresh FileSettings, so the file reflects Setting at call time.
 * LoadFromJsonFile returns an empty string when the file does not exist.
 */
using Newtonsoft.Json;
using System;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Utilities;
using System.IO;
using Windows.Storage;

namespace RALRENOR.Backend.Settings
{
    public  class SettingsSaver
    {

        string filePath = Path.Combine(ApplicationData.Current.LocalFolder.Path, "Settings.config");
        byte[] key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
        byte[] iv = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

        public void save2File()
        {
            FileSettings settings = new FileSettings();
            string originalText = settings.setting2Json();
            byte[] encryptedBytes = EncryptionHelper.EncryptString(originalText, key, iv);
            // WriteAllBytes replaces any earlier file at this path.
            File.WriteAllBytes(filePath, encryptedBytes);
        }
        public string LoadFromJsonFile()
        {
            string jsonString = "";
            if (File.Exists(filePath))
            {
               byte[] encryptedBytes = File.ReadAllBytes(filePath);
                jsonString = EncryptionHelper.DecryptString(encryptedBytes, key, iv);
            }
            return jsonString;
        }
    }
}
