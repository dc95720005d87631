/*
 * Persists one UI setting, the service executable path, as indented JSON in the user's roaming
 * app-data folder. Load returns a fresh default when the file is missing, unreadable or
 * deserialises to null. Save creates the folder, writes the whole object and ignores any failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PSMan.UI.Services
{
    public class UiSettings
    {
        private static readonly string FilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PSMan", "ui.json");

        public string ServiceExePath { get; set; } = string.Empty;

        public static UiSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new UiSettings();
            }
            catch { }
            return new UiSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath,
                    JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
