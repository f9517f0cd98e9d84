/*
 * Builds a register of eight documents that differ in date, branch, state, export flag, type and
 * cash register. It exports them on the web and reads back, through TestHost.Numery, which headers
 * were written. The tests check the period, branch, sales and LimitESP filters, InBufor and
 * ReEksport letting bufor and exported documents in, and EksportujZaznaczone using the context's
 * selection in place of the register.
 */
using Soneta.Core;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class SelectionTests
    {
        private static readonly OddzialFirmy O1 = new OddzialFirmy { ID = 1, Symbol = "O1" };
        private static readonly EwidencjaSP Kasa = new EwidencjaSP { ID = 1, Symbol = "KASA" };
        private static readonly EwidencjaSP Bank = new EwidencjaSP { ID = 2, Symbol = "BANK" };

        private static T Dok<T>(T dok, int dzien, OddzialFirmy oddzial = null, StanEwidencji stan = StanEwidencji.Zatwierdzony, bool exported = false) where T : DokEwidencji
        {
            // Day 0 falls the day before Grudzien begins and day 1 is its first day, so only B
            // lies outside that period.
            dok.DataEwidencji = new DateTime(2026, 11, 30).AddDays(dzien);
            dok.Oddzial = oddzial;
            dok.Stan = stan;
            dok.Exported = exported;
            return dok;
        }

        private static RaportESPEwidencja Raport(string numer, EwidencjaSP ewidencja)
        {
            var raport = TestHost.Dok<RaportESPEwidencja>(TypDokumentu.Raport, numer);
            raport.EwidencjaSP = ewidencja;
            return raport;
        }

        /// <summary>
        /// A of December in O1; B of November; C in Bufor; D exported; E without a branch; F a
        /// sales invoice; G a cash report of KASA and H of BANK.
        /// </summary>
        private static TestHost WithDocuments()
        {
            var host = new TestHost();
            var fs = TestHost.Dok<HandlowyEwidencja>(TypDokumentu.FakturaSprzedazyKrajowa, "F");
            fs.Podmiot = new Kontrahent();
            foreach (var dok in new DokEwidencji[]
            {
                Dok(TestHost.Dm("A"), 1, O1), Dok(TestHost.Dm("B"), 0, O1), Dok(TestHost.Dm("C"), 2, O1, StanEwidencji.Bufor),
                Dok(TestHost.Dm("D"), 3, O1, exported: true), Dok(TestHost.Dm("E"), 4), Dok(fs, 5, O1),
                Dok(Raport("G", Kasa), 6, O1), Dok(Raport("H", Bank), 7, O1)
            })
                host.Dokumenty.Add(dok);
            return host;
        }

        [Fact]
        public void DocumentsOfThePeriodAreChosenByTheParameters()
        {
            // Tracing each document: A passes; B is before the period; C is in Bufor; D is
            // exported; E has no branch; F is a sale; G is in KASA, which is not in LimitESP; H
            // passes.
            Assert.Equal("A,H", TestHost.Numery(WithDocuments().Text(p =>
            {
                p.Okres = TestHost.Grudzien;
                p.DokSprzedaz = false;
                p.Oddział = new OddziałItem(OddziałItemType.WybranyOddział, O1);
                p.LimitESP = new[] { Bank };
            })));
        }

        [Fact]
        public void OptionsLetTheOtherDocumentsIn()
        {
            // With the empty period and default filters, these two options let all eight through,
            // in register order.
            Assert.Equal("A,B,C,D,E,F,G,H", TestHost.Numery(WithDocuments().Text(p => { p.InBufor = true; p.ReEksport = true; })));
        }

        [Fact]
        public void SelectedDocumentsAreFilteredOnlyByBuforAndReexport()
        {
            var host = WithDocuments();
            // The selection is B, C and D.
            host.Context.Set(host.Dokumenty.Skip(1).Take(3).ToArray());
            // B is before Grudzien but still exported, so a selection ignores the period. C and D
            // drop out by Bufor and export flag.
            Assert.Equal("B", TestHost.Numery(host.Text(p => { p.Okres = TestHost.Grudzien; p.EksportujZaznaczone = true; })));
            Assert.Equal("B,C,D", TestHost.Numery(host.Text(p => { p.EksportujZaznaczone = true; p.InBufor = true; p.ReEksport = true; })));
        }
    }
}
