/*
 * Tests the installer's folder check, its install and its uninstall against a throwaway folder
 * under the temp path. Install or WriteRecord leaves a record that InstalledFolder then reports,
 * and Uninstall must clear it. Dispose deletes whatever a test leaves in the folder.
 */
using System;
using System.IO;
using System.Reflection;
using LanleLia;
using Xunit;

namespace QuaraTia.Tests
{
    /// <summary>
    /// The installer's folder check and its uninstall, as SetupWindow calls them. Mono emulates the
    /// registry, so the record is real here; the tests share it and so run in one class.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance, and xUnit builds one instance per test, so no two tests share
        /// a folder.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "lanlelia-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void CheckFolderRefusesEmptyAndNonDriveInput()
        {
            // Spaces and a pair of quotes around nothing still count as no folder: CheckFolder
            // returns null and the out message asks for one.
            Assert.Null(Installer.CheckFolder("  \"\" ", out string empty));
            Assert.StartsWith("Укажите папку", empty);

            // On Mono the temp path starts with '/' and has no drive letter, so an existing,
            // writable folder is still refused.
            Assert.Null(Installer.CheckFolder(_folder, out string notDrive));
            Assert.StartsWith("Выберите папку на диске", notDrive);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesLauncherAndRecord(bool removeGames)
        {
            string exe = Path.Combine(_folder, Installer.LauncherExe);
            Directory.CreateDirectory(Path.Combine(_folder, Installer.GamesFolder, "samp"));
            File.WriteAllText(Path.Combine(_folder, Installer.GamesFolder, "samp", "gta_sa.exe"), "game");
            File.WriteAllText(exe, "launcher");
            // WriteRecord is private and static, so reflection calls it with the folder and the
            // launcher path to create the record without a full install.
            typeof(Installer).GetMethod("WriteRecord", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { _folder, exe });
            Assert.Equal(_folder, Installer.InstalledFolder());

            Installer.Uninstall(_folder, removeGames, false, stage => { });

            Assert.False(File.Exists(exe));
            // Games stay only when removeGames is false; the launcher and the record go in both
            // cases.
            Assert.Equal(!removeGames, Directory.Exists(Path.Combine(_folder, Installer.GamesFolder)));
            Assert.Null(Installer.InstalledFolder());
        }

        [Fact]
        public void InstallWritesTheBuiltLauncherAndUninstallRemovesIt()
        {
            Installer.Install(new InstallOptions { Folder = _folder }, stage => { });

            string exe = Path.Combine(_folder, Installer.LauncherExe);
            // The installed launcher must be a byte-for-byte copy of the assembly that holds
            // HubConfig.
            Assert.Equal(File.ReadAllBytes(typeof(QuaraTia.Hub.HubConfig).Assembly.Location), File.ReadAllBytes(exe));
            Assert.Equal(_folder, Installer.InstalledFolder());
            // After an install, DefaultFolder reports the recorded folder.
            Assert.Equal(_folder, Installer.DefaultFolder);

            Installer.Uninstall(_folder, true, false, stage => { });

            Assert.False(File.Exists(exe));
            Assert.Null(Installer.InstalledFolder());
        }
    }
}
