/*
 * Tests SearchInfoProduct.ProductDefinition and the ProductLogFile parsers on made-up verbose
 * Windows Installer logs written to a temp folder. Log writes a failed-installation log with a
 * chosen upgrade code, product name and start time, and Code looks up an upgrade code by family
 * name in KitProduct, so logs can be made for listed or unlisted products. ProductDefinition is
 * expected to add an entry only for listed upgrade codes, filter by name when its last argument is
 * false, and keep the collection newest first. The theories feed short fragments to SearchStatus
 * and SearchVersion to fix which markers decide the operation and the version.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welletec.AU.InstallLogPlugin;
using Xunit;

namespace Welletec.Tests.InstallLog
{
    public class SearchInfoProductTests : IDisposable
    {
        /// <summary>
        /// Created in the field initialiser, so the folder exists before any log is written.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "installlog-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly SearchInfoProduct search = new SearchInfoProduct();

        public void Dispose()
        {
            // Cleanup errors are ignored so they cannot mask the test result.
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// KitProduct maps upgrade code to family name; First throws when a family is not listed,
        /// failing the test at once.
        /// </summary>
        private string Code(string family) => search.KitProduct.First(p => p.Value == family).Key;

        /// <summary>
        /// Журнал неудачной установки; день и месяц совпадают, чтобы дата читалась в любой культуре.
        /// </summary>
        private string Log(string upgradeCode, string name, string start, string stop = "=== Verbose logging stopped: 05.05.2026  {0} ===\n")
        {
            // Mimics a verbose log: a start header with the installer build, a product error line
            // followed by a bare error line, Property(S) dumps, a returning 1603 line and the stop
            // line, whose {0} receives the end time 10:16:07.
            string text = $"=== Verbose logging started: 05.05.2026  {start}  Build type: SHIP UNICODE 5.00.10011.00  Calling process: C:\\Windows\\system32\\msiexec.exe ===\n" +
                "MSI (c) (A4:B8) [10:15:20:100]: Command Line: CURRENTDIRECTORY=C:\\ \n" +
                $"MSI (s) (C0:D4) [10:16:01:200]: Product: {name} -- Error 1722. Проблема с пакетом установщика Windows.\n" +
                "Error 1722. Проблема с пакетом установщика Windows.\n" +
                "MSI (s) (C0:D4) [10:16:02:000]: Note: 1: 2262 2: Error 3: -2147287038\n" +
                $"Property(S): UpgradeCode = {{{upgradeCode}}}\n" +
                "Property(S): ProductCode = {11111111-2222-3333-4444-555555555555}\n" +
                $"Property(S): ProductName = {name}\n" +
                "Property(S): ProductVersion = 21.0.5.1234\n" +
                "MSI (s) (C0:D4) [10:16:06:000]: MainEngineThread is returning 1603\n" +
                string.Format(stop, "10:16:07");
            // A random MSI*.LOG name keeps several logs in one test apart.
            string path = Path.Combine(dir, $"MSI{Guid.NewGuid():N}.LOG");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public async Task ProductDefinition_FailedInstallOfListedProduct_FillsEverything()
        {
            var collection = new ObservableCollection<ProductLogFile>();
            string path = Log(Code("КОМПАС-3D Home"), "КОМПАС-3D Home v21", "10:15:20");

            // With the last argument true the filter text "-" is expected to exclude nothing.
            await search.ProductDefinition(path, "-", collection, true);

            ProductLogFile p = Assert.Single(collection);
            Assert.Equal("КОМПАС-3D Home v21", p.Name);
            Assert.Equal("КОМПАС-3D Home", p.ProductFamily);
            Assert.Equal(Code("КОМПАС-3D Home"), p.UpgradeCode);
            Assert.Equal("11111111-2222-3333-4444-555555555555", p.ProductCode);
            Assert.Equal("21.0.5.1234", p.Version);
            Assert.Equal("5.00.10011.00", p.MsiInstallerVersion);
            Assert.Equal("Installation", p.Status);
            Assert.Equal("Установка КОМПАС-3D Home v21 (21.0.5.1234)", p.BasicInfo);
            // Only the two lines carrying the 1722 error are expected, not the Note line that also
            // contains the word Error.
            Assert.Equal(new[]
            {
                "MSI (s) (C0:D4) [10:16:01:200]: Product: КОМПАС-3D Home v21 -- Error 1722. Проблема с пакетом установщика Windows.",
                "Error 1722. Проблема с пакетом установщика Windows."
            }, p.Error);
            // The start comes from the header and the end from the stop line's time.
            Assert.Equal(new DateTime(2026, 5, 5, 10, 15, 20), p.StartRecording);
            Assert.Equal(new DateTime(2026, 5, 5, 10, 16, 7), p.EndRecording);
            // FinalState is the number from the "MainEngineThread is returning" line.
            Assert.Equal("1603", p.FinalState);
            Assert.Equal(path, p.Location);
        }

        [Fact]
        public async Task ProductDefinition_UnlistedProduct_AddsNothing()
        {
            var collection = new ObservableCollection<ProductLogFile>();

            // This upgrade code is absent from KitProduct, so the log is ignored.
            await search.ProductDefinition(Log("01234567-89AB-CDEF-0123-456789ABCDEF", "Другая программа", "10:15:20"), "-", collection, true);

            Assert.Empty(collection);
        }

        [Fact]
        public async Task ProductDefinition_ExplorerFilter_AddsOnlyMatchingNames()
        {
            var collection = new ObservableCollection<ProductLogFile>();

            // With false the filter applies: the first log is from a listed family but its name
            // does not match, so only the second is added.
            await search.ProductDefinition(Log(Code("КОМПАС-3D Viewer"), "КОМПАС-3D Viewer v21", "09:00:00"), "КОМПАС-3D Home", collection, false);
            await search.ProductDefinition(Log(Code("КОМПАС-3D Home"), "КОМПАС-3D Home v21", "10:00:00"), "КОМПАС-3D Home", collection, false);

            Assert.Equal("КОМПАС-3D Home v21", Assert.Single(collection).Name);
        }

        [Fact]
        public async Task ProductDefinition_KeepsNewestFirst()
        {
            var collection = new ObservableCollection<ProductLogFile>();
            // Inserted as 11:00, 10:00, 12:00, 10:30; newest first gives 12:00, 11:00, 10:30,
            // 10:00, checked as hours 12, 11, 10, 10 and minutes 0, 0, 30, 0.
            foreach (string start in new[] { "11:00:00", "10:00:00", "12:00:00", "10:30:00" })
                await search.ProductDefinition(Log(Code("КОМПАС-3D Home"), "КОМПАС-3D Home v21", start), "-", collection, true);

            Assert.Equal(new[] { 12, 11, 10, 10 }, collection.Select(p => p.StartRecording.Hour));
            Assert.Equal(new[] { 0, 0, 30, 0 }, collection.Select(p => p.StartRecording.Minute));
        }

        /// <summary>
        /// REMOVE=ALL means full removal and REMOVE=&lt;feature&gt; removing components; patch
        /// markers with NewState=5 mean installing an update and NewState=1 removing one, the
        /// version after "v" kept with its trailing space; the last row shows REMOVE=ALL beats
        /// patch markers.
        /// </summary>
        [Theory]
        [InlineData("Command Line: REMOVE=ALL \n", "Removal")]
        [InlineData("Command Line: REMOVE=Help \n", "Removing components")]
        [InlineData("Feature: Help; Installed: Absent;   Request: Local;   Action: Local\nProduct is installed\n", "Installing components")]
        [InlineData("SequencePatches\nSOFTWARE RESTRICTION POLICY\nPatchRegister: NewState=5,OldState=2 v21.0.8 \nMSI (s): Product: X -- Update completed.\n", "Installing the update 21.0.8 ")]
        [InlineData("SequencePatches\nMSIPATCHREMOVE={A}\nPatchRegister: NewState=1,OldState=2 v21.0.7 ", "Removing an update 21.0.7 ")]
        [InlineData("Command Line: MSIPATCHREMOVE={A} REBOOT=ReallySuppress \nSequencePatches\nPatchRegister: NewState=1,OldState=2 v21.0.7 \nMSI (s): Product: X -- Removal completed.\n", "Removing an update 21.0.7 ")]
        [InlineData("SOURCEMGMT: Attempting to recache package via ProductCode\n", "Recovery")]
        [InlineData("Command Line: REMOVE=ALL \nSequencePatches\nSOFTWARE RESTRICTION POLICY\n", "Removal")]
        [InlineData("Command Line: ACTION=INSTALL \n", "Installation")]
        public void SearchStatus_OperationRules(string text, string status)
        {
            var p = new ProductLogFile();
            p.SearchStatus(text);
            Assert.Equal(status, p.Status);
        }

        /// <summary>
        /// Версия из строки «Найден продукт», а для обновления — версия патча; SearchStatus идет первым, как в SearchProductProperty
        /// </summary>
        [Theory]
        [InlineData("MSI (s): Найден продукт: КОМПАС-3D Home V21.0.6\nProperty(S): ProductVersion = 21.0.5.1234\n", "21.0.6")]
        [InlineData("SequencePatches\nSOFTWARE RESTRICTION POLICY\nMSI (s): Найден продукт: КОМПАС-3D Home V21.0.5\nPatch: VersionString=21.0.7,\n", "21.0.7")]
        public void SearchVersion_ProductLine_OrPatchVersionForUpdates(string text, string version)
        {
            var p = new ProductLogFile();
            // SearchStatus runs first because the second row expects the patch version only once
            // the operation is known to be an update; the first row expects the product line's
            // version, not ProductVersion.
            p.SearchStatus(text);
            p.SearchVersion(text);
            Assert.Equal(version, p.Version);
        }

        [Fact]
        public void SearchRecordingTime_NoStopLine_TakesEndFromLastLine()
        {
            var p = new ProductLogFile();
            // The stop line is replaced by a product line stamped 10:16:07:500 and a blank line,
            // so the end is expected from the last timestamped line with milliseconds dropped.
            p.SearchRecordingTime(File.ReadAllText(Log(Code("КОМПАС-3D Home"), "КОМПАС-3D Home v21", "10:15:20", "MSI (s) (C0:D4) [{0}:500]: Product: КОМПАС-3D Home v21 -- Installation failed.\n\n")));

            Assert.Equal(new DateTime(2026, 5, 5, 10, 15, 20), p.StartRecording);
            Assert.Equal(new DateTime(2026, 5, 5, 10, 16, 7), p.EndRecording);
        }
    }
}
