/*
 * Resolves the license and pending-activation JSON paths inside a folder under the user's local
 * application data, creating that folder on every lookup. Before returning a path it copies a
 * same-named file from the application's base directory into that folder, but only when the target
 * is missing and the old file exists, so an existing target is never overwritten.
 */
using System;
using System.IO;

namespace DigitalWM
{
    internal static class LicenseStorage
    {
        private const string AppFolderName = "WelmeNo";

        public static string GetLicenseFilePath()
        {
            return GetManagedFilePath("digitalWM_license.json");
        }

        public static string GetPendingActivationFilePath()
        {
            return GetManagedFilePath("pending_activation.json");
        }

        private static string GetManagedFilePath(string fileName)
        {
            string targetPath = Path.Combine(GetStorageDirectory(), fileName);
            string legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            TryMigrateLegacyFile(legacyPath, targetPath);
            return targetPath;
        }

        private static string GetStorageDirectory()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static void TryMigrateLegacyFile(string legacyPath, string targetPath)
        {
            try
            {
                // If the target appears between this check and the copy, the non-overwriting copy
                // throws, and the catch below absorbs it.
                if (File.Exists(targetPath) || !File.Exists(legacyPath))
                {
                    return;
                }

                File.Copy(legacyPath, targetPath, false);
            }
            catch
            {
                // 迁移失败不影响主流程，下次启动会继续尝试。
            }
        }
    }
}
