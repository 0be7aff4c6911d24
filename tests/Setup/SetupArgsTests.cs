/*
 * Checks how the setup program turns command-line arguments into a mode, a product and source
 * folders. It builds real .msi packages with wixl, writes installed products as Uninstall keys
 * under HKLM, and runs copies of Setup.exe under mono. Each test gets a fresh temporary root that
 * is also the current directory, so kits are passed as relative folder names. Msi, Install and Kit
 * must run before Setup is parsed, and Dispose restores the directory, deletes the keys recorded
 * in installed and removes the root. Errors are checked through the exit code carried by
 * FatalErrorException, or through the exit code of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Setup;
using Xunit;

namespace Welletec.Tests.Setup
{
    public class SetupArgsTests : IDisposable
    {
        /// <summary>
        /// Upgrade code shared by the kit packages; a package built with any other upgrade code is
        /// rejected with 1605.
        /// </summary>
        const string Family = "{0146A633-6714-43C0-9C89-71BFFB619700}";
        /// <summary>
        /// Relative to HKLM; appending a product code gives that product's key.
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
        readonly string cwd = Environment.CurrentDirectory;
        /// <summary>
        /// Product codes whose keys Install created; Dispose deletes exactly these.
        /// </summary>
        readonly List<string> installed = new List<string>();
        /// <summary>
        /// Upper-case GUID in braces; one test passes it lower-cased to show that case is ignored.
        /// </summary>
        readonly string code = NewCode();

        public SetupArgsTests()
        {
            Directory.CreateDirectory(root);
            Environment.CurrentDirectory = root; // папки задаются относительными путями
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            foreach (var c in installed)
                Registry.LocalMachine.DeleteSubKeyTree(Uninstall + c, false);
            // Cleanup errors are swallowed so they cannot hide the test's own result.
            try { Directory.Delete(root, true); } catch { }
        }

        static string NewCode() => Guid.NewGuid().ToString("B").ToUpperInvariant();

        /// <summary>
        /// Both parsers get the same array, so each test passes its arguments once.
        /// </summary>
        static SetupArgs Setup(params string[] args) => new SetupArgs(args, new CommonArgs(args, new ExeInfo()));

        /// <summary>
        /// Fails the test if nothing or another exception type is thrown.
        /// </summary>
        static int Fails(Action run) => Assert.Throws<FatalErrorException>(run).ExitCode;

        // Пакет .msi, собранный wixl
        string Msi(string path, string productCode, string version, string upgradeCode = Family, string name = "KOMPAS-3D v23")
        {
            path = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string wxs = path + ".wxs";
            // Codes are written without braces; with no components under TARGETDIR, the package
            // carries only its product properties.
            File.WriteAllText(wxs, "<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'><Product Id='" + productCode.Trim('{', '}') +
                "' Name='" + name + "' Language='1033' Version='" + version + "' Manufacturer='Test' UpgradeCode='" + upgradeCode.Trim('{', '}') +
                "'><Package Compressed='yes'/><Directory Id='TARGETDIR' Name='SourceDir'/></Product></Wix>");
            // wixl must be on PATH, and a build error fails the test before the package is used.
            using (var p = Process.Start(new ProcessStartInfo("wixl", "\"" + wxs + "\" -o \"" + path + "\"") { UseShellExecute = false })) {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            // Only the .msi stays in the folder, so the kit contains nothing extra.
            File.Delete(wxs);
            return path;
        }

        // Установленный продукт: раздел Uninstall заглушки Windows Installer
        void Install(string productCode, string msi, string source, string version = "23.0.1.0")
        {
            // LocalPackage points to a copy outside the kit, so it still exists after a test
            // deletes the kit folder; installing the same code twice makes File.Copy throw.
            string local = Path.Combine(root, "cache", productCode + ".msi");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.Copy(msi, local);
            // Recorded before the key is written, so Dispose removes a key even if a SetValue call
            // fails.
            installed.Add(productCode);
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + productCode)) {
                key.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
                key.SetValue("DisplayName", "KOMPAS-3D v23");
                key.SetValue("DisplayVersion", version);
                // Stored with a trailing separator, for example root/src/Modules/.
                key.SetValue("InstallSource", Path.Combine(root, source) + Path.DirectorySeparatorChar);
                key.SetValue("LocalPackage", local);
            }
        }

        /// <summary>
        /// Modules holds the main package, and Support and Updates are left empty; returns the
        /// package path.
        /// </summary>
        string Kit(string dir, string productCode, string version = "23.0.1.0")
        {
            Directory.CreateDirectory(Path.Combine(root, dir, "Support"));
            Directory.CreateDirectory(Path.Combine(root, dir, "Updates"));
            return Msi(Path.Combine(dir, "Modules", "Kompas3D.msi"), productCode, version);
        }

        [Fact]
        public void Switches_SelectFlagsAndTarget()
        {
            // Mixed-case switches, a braced GUID and two folder names.
            var args = new[] { "/QN", "/verbose", "/readonly", "{" + Guid.Empty + "}", "kit", "other" };
            var co = new CommonArgs(args, new ExeInfo());
            // /QN, /verbose and /readonly set silent, verbose and dry run; with no update switch
            // IsUpdate stays false.
            Assert.True(co.IsSilent() && co.IsVerbose() && co.IsDryRun());
            Assert.False(co.IsUpdate());
            Directory.CreateDirectory(Path.Combine(root, "kit", "Updates"));
            // The first folder, kit, resolves to its Updates subfolder once that exists.
            Assert.Equal(Path.Combine(root, "kit", "Updates"), new UpdateArgs(args, co).sourceDir);
        }

        [Fact]
        public void Modes_WrongSwitchesOrCode_GiveInstallerCodes()
        {
            // 1639 for two mode switches, a mode switch without a code, or a folder that does not
            // exist; 1619 for a malformed code; 1605 for a well-formed code that is not installed.
            Assert.Equal(1639, Fails(() => Setup("/x", "/repair", code)));
            Assert.Equal(1639, Fails(() => Setup("/uninstall")));
            Assert.Equal(1619, Fails(() => Setup("{not-a-guid}")));
            Assert.Equal(1605, Fails(() => Setup("/f", code)));
            Assert.Equal(1639, Fails(() => Setup("missing")));
        }

        [Fact]
        public void Package_OfUnknownFamily_Gives1605()
        {
            // The package gets a fresh upgrade code outside Family.
            Msi(@"kit/Modules/Kompas3D.msi", code, "23.0.1.0", NewCode());
            Assert.Equal(1605, Fails(() => Setup("kit")));
        }

        [Fact]
        public void Package_NotInstalled_InstallsFromItsFolder()
        {
            Kit("kit", code);
            // An extra package in Modules does not change the name or version taken from the main
            // package.
            Msi(@"kit/Modules/Library.msi", NewCode(), "23.0.1.0");
            var sa = Setup("kit");
            Assert.False(sa.IsMaintenance());
            Assert.Equal(SetupMode.Default, sa.setupMode);
            Assert.Equal("KOMPAS-3D v23", sa.productName);
            Assert.Equal(23, sa.majorVersion);
            Assert.Equal(Path.Combine(root, "kit", "Modules"), sa.modulesDir);
            Assert.Equal(Path.Combine(root, "kit", "Support"), sa.supportDir);
            Assert.Equal(Path.Combine(root, "kit", "Updates"), sa.patchesDir);
            // True when the kit folder is named on the command line; the second case below shows
            // false when the kit comes from the current folder.
            Assert.True(sa.hideModules);

            // ключ-свойство без кода продукта — не папка: комплект берется из текущей папки
            Environment.CurrentDirectory = Path.Combine(root, "kit");
            Assert.False(Setup("ARPSYSTEMCOMPONENT=0").hideModules);
        }

        [Fact]
        public void EuiInitException_KeepsWhetherTheErrorWasShown()
        {
            Assert.True(new EuiInitException(new EmbeddedUI.EuiHandler { InitializeErrorMessaged = true }).InitializeErrorMessaged);
            Assert.False(new EuiInitException(new EmbeddedUI.EuiHandler()).InitializeErrorMessaged);
        }

        [Fact]
        public void Package_OlderVersionInstalled_Upgrades_NewerInstalled_IsMaintained()
        {
            // The kit is 23.1 and the installed product is 22.0, so setup runs from the kit
            // instead of maintaining the older install.
            string kit = Kit("kit", code, "23.1.0.0");
            string old = NewCode();
            Install(old, Kit("old", old, "22.0.0.0"), @"old/Modules", "22.0.0.0");
            var sa = Setup("kit");
            Assert.False(sa.IsMaintenance());
            Assert.Equal(Path.Combine(root, "kit", "Modules"), sa.modulesDir);
            Assert.True(sa.hideModules);

            // A later install of 24.0 makes modulesDir follow that product's InstallSource rather
            // than the kit.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + old);
            string newer = NewCode();
            Install(newer, Kit("new", newer, "24.0.0.0"), @"new/Modules", "24.0.0.0");
            Assert.Equal(Path.Combine(root, "new", "Modules"), Setup("kit").modulesDir);
        }

        [Fact]
        public void Package_Installed_MaintainedFromInstallSource_OrFromItsFolderWhenSourceIsGone()
        {
            // The registered InstallSource is src/Modules, so naming kit still selects maintenance
            // from src.
            Install(code, Kit("kit", code), @"src/Modules");
            Kit("src", code);
            var sa = Setup("kit");
            Assert.True(sa.IsMaintenance());
            Assert.Equal(Path.Combine(root, "src", "Modules"), sa.modulesDir);
            Assert.Equal(Path.Combine(root, "src", "Support"), sa.supportDir);

            // Once src is gone, the named kit folder is used instead.
            Directory.Delete(Path.Combine(root, "src"), true);
            Assert.Equal(Path.Combine(root, "kit", "Modules"), Setup("kit").modulesDir);
        }

        [Fact]
        public void Code_Installed_SourceGone_Gives1612_UnlessRemoving()
        {
            Install(code, Kit("kit", code), @"kit/Modules");
            // /f selects Repair, and the lower-case code is still found.
            var sa = Setup("/f", code.ToLowerInvariant());
            Assert.Equal(SetupMode.Repair, sa.setupMode);
            Assert.Equal(Path.Combine(root, "kit", "Support"), sa.supportDir);

            Directory.Delete(Path.Combine(root, "kit"), true);
            // Repair needs the deleted source (1612), but /x proceeds with supportDir left null.
            Assert.Equal(1612, Fails(() => Setup("/f", code)));
            sa = Setup("/x", code);
            Assert.True(sa.IsUninstAll);
            Assert.Null(sa.supportDir);
        }

        [Fact]
        public void InstalledFolder_WithTag_IsMaintained_OnlyForInstalledMajorVersion()
        {
            Install(code, Kit("kit", code), @"kit/Modules");
            string tag = Path.Combine(root, "app", "swidtag", "product.swidtag");
            Directory.CreateDirectory(Path.GetDirectoryName(tag));
            // The tag in app/swidtag names the installed product code with version 23.0.
            File.WriteAllText(tag, "<SoftwareIdentity xmlns='http://standards.iso.org/iso/19770/-2/2015/schema.xsd' name='KOMPAS-3D v23' tagId='" + code + "' version='23.0'/>");
            var sa = Setup("app");
            Assert.True(sa.IsMaintenance());
            Assert.Equal(Path.Combine(root, "kit", "Modules"), sa.modulesDir);

            // Changing the version to 24.0 no longer matches the installed major version 23, and
            // having no tag folder also gives 1605.
            File.WriteAllText(tag, File.ReadAllText(tag).Replace("23.0", "24.0"));
            Assert.Equal(1605, Fails(() => Setup("app")));
            Directory.Delete(Path.Combine(root, "app", "swidtag"), true);
            Assert.Equal(1605, Fails(() => Setup("app")));
        }

        [Fact]
        public void Update_PicksUpdates_ElseModulesWithPatches_ElseFolder()
        {
            // UpdateArgs receives an empty array and takes the folder from the CommonArgs built
            // here.
            var co = new CommonArgs(new[] { "/upd", "kit" }, new ExeInfo());
            Directory.CreateDirectory(Path.Combine(root, "kit", "Modules"));
            // With no Updates folder and no .msp in Modules, the kit folder itself is the source.
            Assert.Equal(Path.Combine(root, "kit"), new UpdateArgs(new string[0], co).sourceDir);
            // An empty .msp is enough to make Modules the source.
            File.WriteAllText(Path.Combine(root, "kit", "Modules", "fix.msp"), "");
            Assert.Equal(Path.Combine(root, "kit", "Modules"), new UpdateArgs(new string[0], co).sourceDir);
        }

        [Fact]
        public void Main_ProgramNameSelectsUpdateAndSilentModes()
        {
            string bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            // The copies differ only in file name, which alone selects update or silent mode.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsInstaller.dll"), Path.Combine(bin, "WindowsInstaller.dll"));
            foreach (var name in new[] { "Update.exe", "setup_quiet.exe" })
                File.Copy(exe, Path.Combine(bin, name));

            // With no arguments, Update.exe succeeds and prints a path containing root, its
            // working directory.
            var (rc, output) = Run(Path.Combine(bin, "Update.exe"));
            Assert.Equal(0, rc);
            Assert.Contains(root, output);
            (rc, output) = Run(Path.Combine(bin, "Update.exe"), "/x", code);
            // 1639 & 0xFF is 103.
            Assert.Equal(1639 & 0xFF, rc);
            Assert.Contains("более одного режима", output);
            (rc, output) = Run(Path.Combine(bin, "setup_quiet.exe"), "/x", "/m");
            Assert.Equal(1639 & 0xFF, rc); // код выхода процесса Unix — младший байт
            // The quiet copy prints nothing even when it fails.
            Assert.Equal("", output);

            Msi(@"kit/Modules/Kompas3D.msi", code, "23.0.1.0"); // комплект без папки Support
            (rc, output) = Run(exe, "kit");
            // 1603 & 0xFF is 67.
            Assert.Equal(1603 & 0xFF, rc);
            Assert.Contains("Не найдена исходная папка Support. (код 1603)", output);
        }

        (int, string) Run(string exe, params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so each one must be free of spaces.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root
            };
            using (var p = Process.Start(psi)) {
                // Both streams are joined so the message checks match either one.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }
    }
}
