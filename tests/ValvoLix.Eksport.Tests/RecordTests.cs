/*
 * Pins the record layout by comparing the exported web text with whole expected files. It covers
 * each document type's header, the KON or PRAC party record written before the first document that
 * uses the party, and branch and register records. It also covers the part records that follow a
 * header: features, VAT lines, analytic lines, payments and decree entries. Further tests turn the
 * Aux options off, vary party and feature kinds, add foreign-currency amounts and track branch
 * changes. The last test reaches the unknown-type branch through the private ExportToStream.
 */
using System.Reflection;
using Soneta.Business;
using Soneta.Core;
using Soneta.CRM;
using Soneta.EwidencjaVat;
using Soneta.Handel;
using Soneta.Kadry;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Place;
using Soneta.Types;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// This is K1's party record without an address; the appended address fields appear when
        /// AuxAddresses is on.
        /// </summary>
        private const string Kon = "\"KON\";\"K1\";\"5250000000\";\"Łąka sp. z o.o.\";2;0";

        /// <summary>
        /// The street field is written as street, house number and flat number, so this address
        /// gives "Polna 1/2".
        /// </summary>
        private static Kontrahent K1() => new Kontrahent
        {
            Kod = "K1", NIP = "5250000000", NazwaFormatowana = "Łąka sp. z o.o.", RodzajPodmiotu = RodzajPodmiotu.OsobaPrawna,
            Adres = new Adres { Ulica = "Polna", NrDomu = "1", NrLokalu = "2", KodPocztowyS = "00-950", Miejscowosc = "Warszawa", Kraj = "Polska" }
        };

        /// <summary>
        /// Takes symbol before numer, unlike TestHost.Dok, and passes them back in that helper's
        /// order.
        /// </summary>
        private static T Dok<T>(TypDokumentu typ, string symbol, string numer, decimal wartosc, IPodmiot podmiot) where T : DokEwidencji, new()
        {
            var dok = TestHost.Dok<T>(typ, numer, symbol);
            dok.Wartosc = new Currency(wartosc);
            dok.Podmiot = podmiot;
            return dok;
        }

        [Fact]
        public void EachDocumentTypeHasItsRecord()
        {
            var host = new TestHost();
            var k1 = K1();
            var fs = Dok<HandlowyEwidencja>(TypDokumentu.FakturaSprzedazyKrajowa, "FV", "FV/1", 100, k1);
            fs.NrDokumentuK = "K/1";
            // The document date fills the third header field as yyyy-MM-dd; documents without one
            // write "" there.
            fs.DataDokumentu = new DateTime(2026, 12, 1);
            host.Dokumenty.Add(fs);
            // A HandlowyEszt document also produces an FS record.
            host.Dokumenty.Add(Dok<HandlowyEwidencja>(TypDokumentu.HandlowyEszt, "PAR", "P/1", 5, k1));
            host.Dokumenty.Add(Dok<HandlowyEwidencja>(TypDokumentu.FakturaZakupuKrajowa, "FZ", "FZ/1", 50, k1));
            // The UE types give FWNZ for sales and FWNC for purchases, and their records lack the
            // NrDokumentuK field that FS carries.
            host.Dokumenty.Add(Dok<FWUEEwidencja>(TypDokumentu.FakturaSprzedazyUE, "FWS", "U/1", 20, k1));
            host.Dokumenty.Add(Dok<FWUEEwidencja>(TypDokumentu.FakturaZakupuUE, "FWZ", "U/2", 30, k1));
            host.Dokumenty.Add(Dok<MagazynEwidencja>(TypDokumentu.DokumentMagazynowy, "PZ", "PZ/1", 10, k1));
            // PK has no party, and NumerDodatkowy appears just before the currency symbol.
            var pk = Dok<PKEwidencja>(TypDokumentu.PolecenieKsiegowania, "PK", "PK/1", 7, null);
            pk.NumerDodatkowy = "D1";
            host.Dokumenty.Add(pk);
            // The employee becomes a PRAC record holding Kod, NIP, PESEL and name, written before
            // the LPE header that refers to P1.
            var prac = new Pracownik { Kod = "P1", NIP = "123", NazwaFormatowana = "Jan Kowalski" };
            prac.Last.PESEL = "80010112345";
            host.Dokumenty.Add(Dok<ListaPlacEwidencja>(TypDokumentu.ListaPlac, "LP", "LP/1", 3000, prac));
            var kasa = new EwidencjaSP { Symbol = "KASA" };
            var gotowka = new SposobZaplaty { Nazwa = "Gotówka" };
            // A report gets ODD and ESP records before its RKB header, and each payment then
            // follows as WPL or WYP.
            var rk = Dok<RaportESPEwidencja>(TypDokumentu.Raport, "RK", "RK/1", 0, null);
            rk.EwidencjaSP = kasa;
            rk.Oddzial = new OddzialFirmy { Symbol = "O1" };
            rk.Zaplaty.Add(new Wplata { Podmiot = k1, NumerDokumentu = "KP/1", SposobZaplaty = gotowka, Kwota = new Currency(40), KwotaRaportu = new Currency(40), EwidencjaSP = kasa, NumeryDokumentow = "FV/1" });
            // Zwrot true shows as 1 in the fourth WYP field, against 0 for the Wplata above. The
            // PLN amount leaves the report and book amount fields empty.
            rk.Zaplaty.Add(new Wyplata { NumerDokumentu = "KW/1", Zwrot = true, SposobZaplaty = gotowka, Kwota = new Currency(15), KwotaRaportu = new Currency(15), EwidencjaSP = kasa });
            host.Dokumenty.Add(rk);

            // KON for K1 appears only once, before the first header, although six documents and
            // the Wplata name K1. Each document group starts with an empty line.
            Assert.Equal(TestHost.Lines(
                "",
                Kon + ";\"Polna 1/2\";\"00-950\";\"Warszawa\";\"Polska\"",
                "\"FS\";\"FV\";2026-12-01;\"FV/1\";\"K1\";\"K/1\";100;\"\";\"\";\"\";;;1",
                "",
                "\"FS\";\"PAR\";\"\";\"P/1\";\"K1\";\"\";5;\"\";\"\";\"\";;;1",
                "",
                "\"FZ\";\"FZ\";\"\";\"FZ/1\";\"K1\";\"\";50;\"\";\"\";\"\";;;1",
                "",
                "\"FWNZ\";\"FWS\";\"\";\"U/1\";\"K1\";20;\"\";\"\";\"\";;;1",
                "",
                "\"FWNC\";\"FWZ\";\"\";\"U/2\";\"K1\";30;\"\";\"\";\"\";;;1",
                "",
                "\"DM\";\"PZ\";\"\";\"PZ/1\";10;\"K1\";\"\";1",
                "",
                "\"PK\";\"PK\";\"\";\"PK/1\";7;\"\";;;\"\";\"D1\";\"PLN\"",
                "",
                "\"PRAC\";\"P1\";\"123\";\"80010112345\";\"Jan Kowalski\"",
                "\"LPE\";\"LP\";\"\";\"LP/1\";3000;\"\";\"P1\";5;\"\"",
                "",
                "\"ODD\";\"O1\"",
                "\"ESP\";\"KASA\"",
                "\"RKB\";\"RK\";\"\";\"RK/1\";\"\"",
                "\"WPL\";\"KP/1\";\"\";0;0;\"K1\";\"Gotówka\";40;\"PLN\";;;;\"FV/1\";\"\";1",
                "\"WYP\";\"KW/1\";\"\";1;0;\"\";\"Gotówka\";15;\"PLN\";;;;\"\";\"\""), host.Text());
        }

        /// <summary>
        /// A sales invoice with a feature, a VAT line and a payment, each with an analytic line,
        /// an analytic line of its own and a decree.
        /// </summary>
        private static TestHost WithParts()
        {
            var host = new TestHost();
            var k1 = K1();
            var fs = Dok<HandlowyEwidencja>(TypDokumentu.FakturaSprzedazyKrajowa, "FV", "FV/2", 123, k1);
            fs.Features.Definitions.Add(new FeatureDefinition { Name = "Uwagi" });
            fs.Features[0] = "pilne";
            var vat = new ElemEwidencjiVAT { Stawka = new Stawka { Procent = 0.23m }, Netto = new Currency(100), VAT = new Currency(23), Brutto = new Currency(123) };
            // The same analytic line is attached to the VAT line here and to the document's list
            // below.
            var oaVat = new ElemOpisuAnalitycznego { Zrodlo = vat, Symbol = "MPK1", Kwota = new Currency(100), Wymiar = "Koszty" };
            vat.OpisAnalityczny.Add(oaVat);
            // The VAT header supplies the "OG" code and the date that fill the closing fields of
            // Fs2.
            fs.NagEwidencjiVAT = new NagEwidencjiVAT { DefinicjaPowstaniaObowiazku = new DefinicjaPowstaniaObowiazku { Kod = "OG" }, DataPowstania = new DateTime(2026, 12, 3) };
            fs.NagEwidencjiVAT.Elementy.Add(vat);
            var pla = new Platnosc { Podmiot = k1, SposobZaplaty = new SposobZaplaty { Nazwa = "Przelew" }, Termin = new DateTime(2026, 12, 15), Kwota = new Currency(123), EwidencjaSP = new EwidencjaSP { Symbol = "BANK" } };
            pla.OpisAnalityczny.Add(new ElemOpisuAnalitycznego { Zrodlo = pla, Symbol = "MPK3", Kwota = new Currency(123), Wymiar = "Koszty" });
            fs.Platnosci.Add(pla);
            // The expected text has MPK1 only once, under VAT, so a line whose Zrodlo is a part is
            // not repeated among the document's own lines.
            fs.OpisAnalityczny.Add(oaVat);
            // The document's own line carries the budget symbols B1 and P1 and ends in 0, while
            // the lines from parts end in 1.
            fs.OpisAnalityczny.Add(new ElemOpisuAnalitycznego { Zrodlo = fs, Symbol = "MPK2", Kwota = new Currency(23), Wymiar = "Koszty", PozycjaBudzProj = new PozycjaBudzProj { Symbol = "B1", SymbolPozycji = "P1" } });
            var dekret = new Dekret();
            // Each decree entry becomes a POZ record with account, amount, Opis and side, written
            // WN or MA.
            dekret.Zapisy.Add(new ZapisKsiegowy { Konto = new KontoBase { Symbol = "201-K1" }, KwotaZapisu = new Currency(123), Opis = "Należność", Strona = StronaKsiegowania.Winien });
            dekret.Zapisy.Add(new ZapisKsiegowy { Konto = new KontoBase { Symbol = "700" }, KwotaZapisu = new Currency(100), Strona = StronaKsiegowania.Ma });
            fs.Dekrety.Add(dekret);
            host.Dokumenty.Add(fs);
            return host;
        }

        /// <summary>
        /// Unlike the FS in the first test, the date field is empty here, while the VAT code and
        /// date are filled.
        /// </summary>
        private const string Fs2 = "\"FS\";\"FV\";\"\";\"FV/2\";\"K1\";\"\";123;\"\";\"\";\"\";\"OG\";2026-12-03;1";
        /// <summary>
        /// Procent 0.23 is written as a percentage with two decimals: 0.23 × 100 gives 23.00.
        /// </summary>
        private const string Vat = "\"VAT\";23.00;0;100;23;123;0;0;\"\";\"\";0";

        [Fact]
        public void DocumentPartsFollowTheirHeader()
        {
            // The order is: header, features, each VAT line with its analytic line, each payment
            // with its analytic line, the document's own analytic lines, then decree entries.
            Assert.Equal(TestHost.Lines(
                "",
                Kon + ";\"Polna 1/2\";\"00-950\";\"Warszawa\";\"Polska\"",
                Fs2,
                "\"CCH\";\"Uwagi\";\"pilne\"",
                Vat,
                "\"POZ\";\"MPK1\";100;\"\";;\"Koszty\";;;1",
                "\"PLA\";\"K1\";\"Przelew\";2026-12-15;123;0;;0;1;\"BANK\"",
                "\"POZ\";\"MPK3\";123;\"\";;\"Koszty\";;;1",
                "\"POZ\";\"MPK2\";23;\"\";;\"Koszty\";\"B1\";\"P1\";0",
                "\"POZ\";\"201-K1\";123;\"Należność\";;\"WN\"",
                "\"POZ\";\"700\";100;\"\";;\"MA\""), WithParts().Text());
        }

        [Fact]
        public void AuxOptionsLeaveOutTheirRecords()
        {
            // With all five options off, only the party without address, the header and the VAT
            // line remain, so VAT lines are not tied to these options.
            Assert.Equal(TestHost.Lines("", Kon, Fs2, Vat), WithParts().Text(p =>
            {
                p.AuxAddresses = false;
                p.AuxFeatures = false;
                p.AuxOa = false;
                p.AuxPayments = false;
                p.AuxDekrety = false;
            }));
            // Without AuxOaOther only the document's own analytic lines stay.
            var text = WithParts().Text(p => p.AuxOaOther = false);
            Assert.DoesNotContain("MPK1", text);
            Assert.DoesNotContain("MPK3", text);
            Assert.Contains("MPK2", text);
        }

        [Fact]
        public void PartiesAreWrittenOnceByKindWithTheirCodes()
        {
            var host = new TestHost();
            // With AuxFinalNip off, this final party's NIP is written empty, while X keeps its NIP
            // "1".
            var finalny = new Kontrahent { Kod = "F", NIP = "999", StatusPodmiotu = StatusPodmiotu.Finalny, RodzajPodmiotu = RodzajPodmiotu.Inne };
            var inny = new Kontrahent { Kod = "X", NIP = "1", RodzajPodmiotu = (RodzajPodmiotu)9 };
            host.Dokumenty.Add(Dok<MagazynEwidencja>(TypDokumentu.DokumentMagazynowy, "PZ", "A", 1, finalny));
            host.Dokumenty.Add(Dok<MagazynEwidencja>(TypDokumentu.DokumentMagazynowy, "PZ", "B", 1, inny));
            host.Dokumenty.Add(Dok<MagazynEwidencja>(TypDokumentu.DokumentMagazynowy, "PZ", "C", 1, finalny));
            // An employee with the same Kod F still gets its own PRAC record, so parties are kept
            // apart by kind.
            host.Dokumenty.Add(Dok<ListaPlacEwidencja>(TypDokumentu.ListaPlac, "LP", "D", 1, new Pracownik { Kod = "F" }));

            var lines = host.Text(p => { p.AuxFinalNip = false; p.AuxAddresses = false; }).Split(Environment.NewLine);
            // The second-to-last KON field comes from RodzajPodmiotu: 2 for OsobaPrawna, 1 for
            // Inne and 0 for an unknown value. The last field is 1 only for a Finalny party. F
            // appears once despite two documents.
            Assert.Equal(new[] { "\"KON\";\"F\";\"\";\"\";1;1", "\"KON\";\"X\";\"1\";\"\";0;0", "\"PRAC\";\"F\";\"\";\"\";\"\"" },
                lines.Where(l => l.StartsWith("\"KON\"") || l.StartsWith("\"PRAC\"")));
        }

        [Fact]
        public void FeaturesAreWrittenByTheirKind()
        {
            var host = new TestHost();
            var dm = TestHost.Dm("A");
            dm.Features.Definitions.AddRange(new[]
            {
                new FeatureDefinition { Name = "Suma", Algorithm = FeatureAlgorithm.Sum },
                new FeatureDefinition { Name = "Prac", TypeNumber = FeatureTypeNumber.Kontrahent, ReferenceTable = new TableInfo { TableName = "Pracownicy" } },
                new FeatureDefinition { Name = "Kontr", TypeNumber = FeatureTypeNumber.Kontrahent, ReferenceTable = new TableInfo { TableName = "Kontrahenci" } },
                new FeatureDefinition { Name = "Pusta" },
                new FeatureDefinition { Name = "BezKontr", TypeNumber = FeatureTypeNumber.Kontrahent, ReferenceTable = new TableInfo { TableName = "Kontrahenci" } }
            });
            dm.Features[0] = "5";
            dm.Features[1] = new Kontrahent { Kod = "P" };
            dm.Features[2] = K1();
            host.Dokumenty.Add(dm);

            // MarkExport off keeps the document unmarked, so the second export still picks it up.
            // Neither output has Suma, with its Sum algorithm, or Prac, which references
            // Pracownicy. Kontr is written with K1's Kod.
            Assert.EndsWith(TestHost.Lines("\"CCH\";\"Kontr\";\"K1\""), host.Text(p => p.MarkExport = false));
            // AuxFeaturesAll adds features without a value as "", including the unset Kontrahent
            // feature.
            Assert.EndsWith(TestHost.Lines("\"CCH\";\"Kontr\";\"K1\"", "\"CCH\";\"Pusta\";\"\"", "\"CCH\";\"BezKontr\";\"\""), host.Text(p => p.AuxFeaturesAll = true));
        }

        [Fact]
        public void ForeignCurrencyAmountsAreWrittenBesideTheBookAmounts()
        {
            var host = new TestHost();
            var euro = new EwidencjaSP { Symbol = "EUR", SymbolWaluty = "EUR" };
            var k1 = K1();
            var dm = Dok<MagazynEwidencja>(TypDokumentu.DokumentMagazynowy, "PZ", "A", 1, k1);
            // The PLA record puts the book amount 430 first, then the foreign amount 100 with
            // "EUR". Rozchod writes 1 where the earlier payment had 0, and a payment without a
            // register writes "".
            dm.Platnosci.Add(new Platnosc { Podmiot = k1, SposobZaplaty = new SposobZaplaty { Nazwa = "Przelew" }, Kwota = new Currency(100, "EUR"), KwotaKsiegi = new Currency(430), Kierunek = KierunekPlatnosci.Rozchod });
            var rk = Dok<RaportESPEwidencja>(TypDokumentu.ESP, "RK", "B", 0, null);
            rk.EwidencjaSP = euro;
            // A foreign payment fills amount, currency, report amount, report currency and book
            // amount: 100, USD, 90, USD, 387. An empty SposobZaplaty gives "".
            rk.Zaplaty.Add(new Wyplata { NumerDokumentu = "KW/1", SposobZaplaty = new SposobZaplaty(), Kwota = new Currency(100, "USD"), KwotaRaportu = new Currency(90, "USD"), KwotaKsiegi = new Currency(387), EwidencjaSP = euro });
            host.Dokumenty.Add(dm);
            host.Dokumenty.Add(rk);

            var text = host.Text(p => p.AuxAddresses = false);
            Assert.Contains(TestHost.Lines("\"PLA\";\"K1\";\"Przelew\";\"\";430;100;\"EUR\";1;1;\"\""), text);
            Assert.EndsWith(TestHost.Lines("\"WYP\";\"KW/1\";\"\";0;0;\"\";\"\";100;\"USD\";90;\"USD\";387;\"\";\"\""), text);
        }

        [Fact]
        public void BranchRecordOnlyWhenTheBranchChanges()
        {
            var host = new TestHost();
            var o1 = new OddzialFirmy { Symbol = "O1" };
            // The branch sequence is O1, O1, no branch. ODD comes only before the first document
            // and before the change to no branch, which writes "ODD";"".
            foreach (var oddzial in new[] { o1, o1, null })
            {
                var dm = TestHost.Dm("A");
                dm.Oddzial = oddzial;
                host.Dokumenty.Add(dm);
            }

            const string Dm = "\"DM\";\"PZ\";\"\";\"A\";0;;\"\";";
            Assert.Equal(TestHost.Lines("", "\"ODD\";\"O1\"", Dm, "", Dm, "", "\"ODD\";\"\"", Dm), host.Text());
        }

        [Fact]
        public void DocumentOfAnUnknownTypeStopsTheExport()
        {
            // The filters let no such document through, so the switch is reached directly.
            var exporter = new Exporter(new TestHost().Params(), new StringWriter());
            // The parameter types pick the overload that takes a DokEwidencji.
            var write = typeof(Exporter).GetMethod("ExportToStream", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(DokEwidencji) });
            // Invoke wraps the thrown exception, so its message is read from InnerException, and
            // it names the type by its number.
            var e = Assert.Throws<TargetInvocationException>(() => write.Invoke(exporter, new object[] { new DokEwidencji { Typ = (TypDokumentu)99 } }));
            Assert.Equal("Eksport od ValvoLix. Błąd: Nieoczekiwany typ dokumentu ewidencji: 99.", e.InnerException.Message);
        }
    }
}
