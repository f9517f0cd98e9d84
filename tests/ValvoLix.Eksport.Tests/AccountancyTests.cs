using Soneta.Business;
using Soneta.Core;
using Soneta.Ksiega;
using Soneta.Types;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class AccountancyTests
    {
        /// <summary>
        /// Only account 201 belongs to this branch; the branch test relies on that.
        /// </summary>
        private static readonly OddzialFirmy O1 = new OddzialFirmy { ID = 1, Symbol = "O1" };

        /// <summary>
        /// Accounts 100, 201 (in branch O1), 202 and 700 of 2026, and 100 of 2025, with postings in
        /// December, one of them in Bufor, and in November.
        /// </summary>
        private static TestHost WithPostings()
        {
            var host = new TestHost();
            var ksiega = KsiegaModule.GetInstance(host.Session);
            var rok = new OkresObrachunkowy { Okres = new FromTo(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31)) };
            ksiega.OkresyObrach.Add(rok);
            var konta = new Dictionary<string, KontoBase>();
            foreach (var symbol in new[] { "100", "201", "202", "700" })
                ksiega.Konta.Add(konta[symbol] = new KontoBase { Symbol = symbol, Okres = rok, Oddzial = symbol == "201" ? O1 : null });
            // A second account 100 in another period; it is not put in konta, so no posting
            // reaches it.
            ksiega.Konta.Add(new KontoBase { Symbol = "100", Okres = new OkresObrachunkowy() });

            void Dokument(int dzien, bool bufor, params (string Konto, decimal Kwota, StronaKsiegowania Strona)[] zapisy)
            {
                var dekret = new Dekret();
                foreach (var z in zapisy)
                    dekret.Zapisy.Add(new ZapisKsiegowy { Konto = konta[z.Konto], KwotaZapisu = new Currency(z.Kwota), Strona = z.Strona });
                // dzien counts from 30 November: 5 gives 5 December, and 0 gives 30 November,
                // outside the December period.
                var pk = new DokEwidencji { DataEwidencji = new DateTime(2026, 11, 30).AddDays(dzien), Stan = bufor ? StanEwidencji.Bufor : StanEwidencji.Zatwierdzony };
                pk.Dekrety.Add(dekret);
                host.Dokumenty.Add(pk);
            }
            Dokument(5, false, ("100", 50, StronaKsiegowania.Winien), ("201", 50, StronaKsiegowania.Ma));
            Dokument(10, false, ("700", 20, StronaKsiegowania.Ma), ("100", 20, StronaKsiegowania.Winien));
            Dokument(11, true, ("100", 5, StronaKsiegowania.Winien));
            Dokument(0, false, ("100", 1000, StronaKsiegowania.Winien));
            return host;
        }

        private static string Obroty(TestHost host, Action<ExportParams> set = null) => host.Text(p =>
        {
            p.EksportujEwidencje = false;
            p.AccObroty = true;
            p.AccOkres = TestHost.Grudzien;
            set?.Invoke(p);
        });

        [Fact]
        public void TurnoversOfThePeriodAreWrittenAsOneAccountingNote()
        {
            const string Okres = "za okres 2026-12-01..2026-12-31";
            // Account 100 sums 50 + 20 + 5 = 75, so the document in Bufor counts and the one of 30
            // November does not. Account 202 has no postings and gets no line.
            Assert.Equal(TestHost.Lines(
                "",
                "\"PK\";\"PKE\";2026-12-31;\"PK\";0;2026-12-31;\"\";0;\"Obroty kont " + Okres + "\"",
                "\"POZ\";\"100\";75;\"Obroty winien " + Okres + "\";;\"WN\"",
                "\"POZ\";\"201\";50;\"Obroty ma " + Okres + "\";;\"MA\"",
                "\"POZ\";\"700\";20;\"Obroty ma " + Okres + "\";;\"MA\""), Obroty(WithPostings()));
        }

        [Fact]
        public void BranchAndFilterLimitTheAccounts()
        {
            // The second field of each POZ line is the account symbol, still in quotes.
            IEnumerable<string> Konta(Action<ExportParams> set) =>
                Obroty(WithPostings(), set).Split(Environment.NewLine).Where(l => l.StartsWith("\"POZ\"")).Select(l => l.Split(';')[1]);
            Assert.Equal(new[] { "\"201\"" }, Konta(p => p.Oddział = new OddziałItem(OddziałItemType.WybranyOddział, O1)));
            // The filter is a System.Data expression over the account's public properties.
            Assert.Equal(new[] { "\"700\"" }, Konta(p => p.AccFiltr = "Symbol LIKE '7%'"));
        }

        [Fact]
        public void NoAccountingPeriodForTheDateIsAnError()
        {
            // Only 2026 has an accounting period, so January 2030 finds none.
            var e = Assert.Throws<BusException>(() => Obroty(WithPostings(), p => p.AccOkres = new FromTo(new DateTime(2030, 1, 1), new DateTime(2030, 1, 31))));
            Assert.Equal("Nie znaleziono okresu obrachunkowego dla okresu 2030-01-01..2030-01-31", e.Message);
        }
    }
}
