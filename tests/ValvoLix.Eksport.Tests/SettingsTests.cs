/*
 * Checks how ExportParams keeps its settings on the desktop. After a desktop export the settings
 * are read back through the private LoadParams and InitFromSerial and must match what was set. A
 * hand-written file checks that a branch or register that no longer resolves is dropped while
 * absent entries keep their defaults. A web export must create no file. All tests share Plik,
 * which relies on parallel test runs being disabled in TestHost.
 */
using System.Reflection;
using Soneta.Core;
using Soneta.Kasa;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class SettingsTests
    {
        private static readonly string Plik = Path.Combine(AppContext.BaseDirectory, "storage", "ValvoLix.Eksport.settings.xml");

        public SettingsTests()
        {
            // The directory must exist for the second test's direct write to Plik.
            Directory.CreateDirectory(Path.GetDirectoryName(Plik));
        }

        /// <summary>
        /// The constructor's steps behind the licence check on the desktop: load the saved
        /// settings and apply them.
        /// </summary>
        private static ExportParams Restore(TestHost host)
        {
            var prms = host.Params();
            // LoadParams takes no arguments and returns the saved object that InitFromSerial then
            // applies.
            var sp = typeof(ExportParams).GetMethod("LoadParams", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            typeof(ExportParams).GetMethod("InitFromSerial", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(prms, new[] { sp });
            return prms;
        }

        private static EwidencjaSP Ewidencja(TestHost host, string symbol)
        {
            var ewidencja = new EwidencjaSP { Symbol = symbol };
            KasaModule.GetInstance(host.Session).EwidencjeSP.Add(ewidencja);
            return ewidencja;
        }

        [Fact]
        public void DesktopExportKeepsTheSettings()
        {
            var host = new TestHost(desktop: true);
            // The branch is added to the session, so restoring can find it again; Assert.Same
            // below shows it comes back as that same instance.
            var o1 = new OddzialFirmy { ID = 7, Symbol = "O1" };
            CoreModule.GetInstance(host.Session).OddzialyFirmy.Add(o1);
            var kasa = Ewidencja(host, "KASA");
            var prms = host.Params();
            prms.Okres = TestHost.Grudzien;
            prms.DokPK = false;
            prms.AuxFeaturesAll = true;
            prms.AccFiltr = "Symbol LIKE '2%'";
            prms.Oddział = new OddziałItem(OddziałItemType.WybranyOddział, o1);
            prms.ZPododdzialami = true;
            prms.LimitESP = new[] { kasa };
            prms.ExportFileName = Path.GetTempFileName();
            host.Export(prms);

            var restored = Restore(host);
            Assert.Equal(prms.Okres, restored.Okres);
            Assert.False(restored.DokPK);
            Assert.True(restored.AuxFeaturesAll);
            Assert.Equal(prms.AccFiltr, restored.AccFiltr);
            Assert.Same(o1, restored.OddziałPtr);
            Assert.True(restored.ZPododdzialami);
            // The register comes back as the session's KASA instance.
            Assert.Equal(new[] { kasa }, restored.LimitESP);
            Assert.Equal(prms.ExportFileName, restored.ExportFileName);
        }

        [Fact]
        public void WhatNoLongerResolvesIsDroppedAndMissingEntriesKeepTheirDefaults()
        {
            // Branch ID 99 matches no branch, and BANK is not in the session. EksportujEwidencje
            // is absent from the file.
            File.WriteAllText(Plik, "<SerialParams><OddType>WybranyOddział</OddType><OddId>99</OddId>"
                + "<LimitESP><string>KASA</string><string>BANK</string></LimitESP></SerialParams>");
            var host = new TestHost(desktop: true);
            var kasa = Ewidencja(host, "KASA");

            var restored = Restore(host);
            Assert.True(restored.EksportujEwidencje);
            // The unresolved branch falls back to RazemDostępne.
            Assert.Equal(OddziałItemType.RazemDostępne, restored.OddziałTyp);
            Assert.Equal(new[] { kasa }, restored.LimitESP);
        }

        [Fact]
        public void OutsideTheDesktopNothingIsSaved()
        {
            // Deleting first keeps a file from the desktop tests from hiding the result.
            File.Delete(Plik);
            new TestHost().Text();
            Assert.False(File.Exists(Plik));
        }
    }
}
