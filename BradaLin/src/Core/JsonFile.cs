using System;
using System.IO;
using System.Text.Json;

namespace BradaLin.Core
{
    /// <summary>
    /// The window's own JSON files in the config folder: a missing or damaged file reads as null,
    /// and a save goes through a temporary file, so a half-written one never replaces a good one.
    /// </summary>
    internal static class JsonFile
    {
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
        };

        public static T? Load<T>(string path) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                return null;
            }
        }

        public static void Save<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Paths.Config);
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
                File.Move(temp, path, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
