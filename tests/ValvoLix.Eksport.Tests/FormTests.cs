/*
 * Checks the form side of ExportParams. Verify must reject a blank ExportFileName on the desktop
 * only. The IsReadOnly predicates must follow the option values. GetListLimitESP must offer the
 * session's cash registers, and GetDokumentTypes must map the document group flags to register
 * types. Each instance comes from TestHost.Params, so these run on the state the constructor
 * leaves at its licence check.
 */
using System.Collections;
using Soneta.Core;
using Soneta.Kasa;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class FormTests
    {
        private const string Wymagana = "Nazwa pliku eksportu jest wymagana.";

        [Fact]
        public void FileNameIsRequiredOnTheDesktopOnly()
        {
            var host = new TestHost(desktop: true);
            var prms = host.Params();
            // A single space counts as missing, not only an empty string.
            prms.ExportFileName = " ";
            Assert.Contains(Wymagana, host.Session.Verify(prms, nameof(ExportParams.ExportFileName)));
            prms.ExportFileName = "eksport.txt";
            Assert.Empty(host.Session.Verify(prms, nameof(ExportParams.ExportFileName)));

            // The default TestHost is the web one, where an empty name passes.
            host = new TestHost();
            prms = host.Params();
            prms.ExportFileName = "";
            Assert.Empty(host.Session.Verify(prms, nameof(ExportParams.ExportFileName)));
        }

        [Fact]
        public void ReadOnlyFieldsFollowTheChoices()
        {
            var prms = new TestHost().Params();
            // With the defaults, the period, branch, DokZakup, LimitESP and AuxOaOther stay
            // editable, while both Acc fields are locked.
            Assert.False(prms.IsReadOnlyOkres() || prms.IsReadOnlyOddział() || prms.IsReadOnlyDokZakup() || prms.IsReadOnlyLimitESP() || prms.IsReadOnlyAuxOaOther());
            Assert.True(prms.IsReadOnlyAccFiltr() && prms.IsReadOnlyAccOkres());

            // Exporting the selected documents locks the period and branch filters, but InBufor,
            // ReEksport and AuxDekrety stay editable.
            prms.EksportujZaznaczone = true;
            Assert.True(prms.IsReadOnlyOkres() && prms.IsReadOnlyOddział() && prms.IsReadOnlyZPododdzialami() && prms.IsReadOnlyDokRaporty() && prms.IsReadOnlyLimitESP());
            Assert.False(prms.IsReadOnlyInBufor() || prms.IsReadOnlyReEksport() || prms.IsReadOnlyAuxDekrety());

            // Turning EksportujEwidencje off also locks InBufor, MarkExport, EksportujZaznaczone
            // and AuxFeatures.
            prms.EksportujEwidencje = false;
            Assert.True(prms.IsReadOnlyInBufor() && prms.IsReadOnlyMarkExport() && prms.IsReadOnlyEksportujZaznaczone() && prms.IsReadOnlyAuxFeatures());

            // Fresh parameters are used, so the flags set above don't carry into the next checks.
            prms = new TestHost().Params();
            prms.AuxOa = false;
            prms.AuxFeatures = false;
            prms.DokRaporty = false;
            prms.AccObroty = true;
            // Each switch locks its dependent field: AuxOa locks AuxOaOther, AuxFeatures locks
            // AuxFeaturesAll and DokRaporty locks LimitESP. AccObroty on unlocks both Acc fields.
            Assert.True(prms.IsReadOnlyAuxOaOther() && prms.IsReadOnlyAuxFeaturesAll() && prms.IsReadOnlyLimitESP());
            Assert.False(prms.IsReadOnlyAccFiltr() || prms.IsReadOnlyAccOkres());
        }

        [Fact]
        public void CashRegistersAreListedForTheLimit()
        {
            var host = new TestHost();
            var ewidencje = KasaModule.GetInstance(host.Session).EwidencjeSP;
            ewidencje.Add(new EwidencjaSP { Symbol = "KASA" });
            ewidencje.Add(new EwidencjaSP { Symbol = "BANK" });
            // GetListLimitESP returns a non-generic sequence, which must hold the session's
            // registers in the order they were added.
            Assert.Equal(ewidencje, ((IEnumerable)host.Params().GetListLimitESP()).Cast<EwidencjaSP>());
        }

        [Fact]
        public void DocumentGroupsGiveTheirRegisterTypes()
        {
            var prms = new TestHost().Params();
            Assert.Equal(new object[]
            {
                TypDokumentu.Sprzedaz, TypDokumentu.ZbiorczaSprzedaz, TypDokumentu.Zakup, TypDokumentu.Rozchod, TypDokumentu.Przychod,
                TypDokumentu.Magazynowy, TypDokumentu.KsiegowyPodstawowy, TypDokumentu.ListaPlac,
                TypDokumentu.RozliczenieOkresowePDP, TypDokumentu.RozliczenieOkresowePDPKasa
            }, prms.GetDokumentTypes());
            // Clearing these six flags still leaves Rozchod, Przychod and both PDP types, so none
            // of those four depends on the flags cleared here.
            prms.DokSprzedaz = prms.DokSprzedazZbiorcza = prms.DokZakup = prms.DokMagazyn = prms.DokPK = prms.DokListaPlac = false;
            Assert.Equal(new object[] { TypDokumentu.Rozchod, TypDokumentu.Przychod, TypDokumentu.RozliczenieOkresowePDP, TypDokumentu.RozliczenieOkresowePDPKasa },
                prms.GetDokumentTypes());
        }
    }
}
