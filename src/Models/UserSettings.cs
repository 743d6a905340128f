/*
 * Stores per-user preferences as JSON encrypted with Windows DPAPI under the current user's scope.
 * Load returns defaults when the file is missing or cannot be decrypted or parsed; in the latter
 * cases it first renames the unreadable file aside. Save serializes, encrypts and overwrites the
 * whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OBLELIX.Models
{
    /// <summary>
    /// The initializers act as defaults both for a fresh object and for any property missing from
    /// the saved JSON.
    /// </summary>
    public class PhaserUserSettings
    {
        public List<string> QuickAccessToolbar { get; set; } = new();
        public string ThemeName { get; set; } = "Light.Blue";
        public double LastZoom { get; set; } = 1.0;
        public bool ShowLegend { get; set; } = true;
        public List<string> RecentProjectPaths { get; set; } = new();

        // 既定はタスク60分・デスクトップ制御5分
        public int AiTaskDurationMinutes { get; set; } = 60;
        public int AiDesktopControlMinutes { get; set; } = 5;
    }

    public static class UserSettingsStore
    {
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above SettingsPath,
        /// which combines it.
        /// </summary>
        private static readonly string SettingsDirectory = AppSettings.Paths.SettingsDirectory;

        private static readonly string SettingsPath = Path.Combine(
            SettingsDirectory,
            "user.settings.dat");

        /// <summary>
        /// Any exception, such as a file written by another Windows user or malformed JSON, is
        /// caught, and the caller always receives a usable settings object.
        /// </summary>
        public static PhaserUserSettings Load()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return new PhaserUserSettings();

                var encrypted = File.ReadAllBytes(SettingsPath);
                var plain = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.CurrentUser);

                var json = Encoding.UTF8.GetString(plain);
                return JsonSerializer.Deserialize<PhaserUserSettings>(json)
                       ?? new PhaserUserSettings();
            }
            catch
            {
                TryBackupBrokenFile();
                return new PhaserUserSettings();
            }
        }

        /// <summary>
        /// Unlike Load, this method catches nothing, so I/O or encryption errors reach the caller.
        /// The directory is created first because WriteAllBytes does not create missing folders.
        /// </summary>
        public static void Save(PhaserUserSettings settings)
        {
            System.IO.Directory.CreateDirectory(SettingsDirectory);

            var json = JsonSerializer.Serialize(
                settings,
                new JsonSerializerOptions { WriteIndented = false });

            var plain = Encoding.UTF8.GetBytes(json);

            var encrypted = ProtectedData.Protect(
                plain,
                null,
                DataProtectionScope.CurrentUser);

            File.WriteAllBytes(SettingsPath, encrypted);
        }

        // 壊れた設定ファイルを退避し、次回保存時に新規作成されるようにする
        private static void TryBackupBrokenFile()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return;

                // The suffix has one-second resolution; a second failure within the same second
                // makes Move fail, and the catch below swallows that.
                var brokenPath = SettingsPath + ".broken_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                System.IO.File.Move(SettingsPath, brokenPath);
            }
            catch
            {
                // 表示中の他処理を止めないため、退避に失敗しても続行する
            }
        }
    }
}
