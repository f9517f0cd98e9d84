// A stand-in for the host framework's Soneta.Core: branches, the register of documents and its
// rows, parties and analytic lines.
using Soneta.Business;
using Soneta.EwidencjaVat;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Types;

namespace Soneta.Core
{
    public class CoreModule
    {
        public static CoreModule GetInstance(ISessionable sessionable) => sessionable.Session.Core;

        public DokEwidencja DokEwidencja { get; } = new DokEwidencja();
        public OddzialyFirmy OddzialyFirmy { get; } = new OddzialyFirmy();
    }

    public class OddzialFirmy
    {
        public int ID { get; set; }
        public string Symbol { get; set; }
        public OddzialFirmy Nadrzedny { get; set; }
    }

    public class OddzialyFirmy : Table<OddzialFirmy>
    {
        public OddzialFirmy this[int id] => this.FirstOrDefault(o => o.ID == id);
    }

    public enum OddziałItemType
    {
        RazemDostępne,
        OdpowiadającyWybranemuFiltrowi,
        BezOddziału,
        Dowolny,
        WybranyOddział
    }

    public class OddziałItem
    {
        public OddziałItem(OddziałItemType typ, string nazwa)
        {
            Typ = typ;
        }

        public OddziałItem(OddziałItemType typ, OddzialFirmy oddzial)
        {
            Typ = typ;
            Oddzial = oddzial;
        }

        public OddziałItemType Typ { get; }
        public OddzialFirmy Oddzial { get; }
    }

    /// <summary>
    /// The branch limit of a list: the branch item and whether the branches below it count.
    /// </summary>
    public class OddziałParams : ContextBase
    {
        public OddziałParams(Context context) : base(context)
        {
        }

        public OddziałItem Oddział { get; set; } = new OddziałItem(OddziałItemType.RazemDostępne, "[razem dostępne]");
        public bool ZPododdzialami { get; set; }
        public OddziałItemType OddziałTyp => Oddział.Typ;
        public OddzialFirmy OddziałPtr => Oddział.Oddzial;
        public bool IsVisibleOddział() => true;
        public bool IsReadOnlyOddział() => false;
        public bool IsVisibleZPododdzialami() => true;
        public bool IsReadOnlyZPododdzialami() => false;

        public RowCondition GetCondition(string field = "Oddzial")
        {
            switch (OddziałTyp)
            {
                case OddziałItemType.WybranyOddział:
                    return new FieldCondition(field, value =>
                    {
                        for (var o = (OddzialFirmy)value; o != null; o = ZPododdzialami ? o.Nadrzedny : null)
                            if (o == OddziałPtr)
                                return true;
                        return false;
                    });
                case OddziałItemType.BezOddziału:
                    return new FieldCondition(field, value => value == null);
                case OddziałItemType.Dowolny:
                    return new FieldCondition(field, value => value != null);
                default:
                    return new FieldCondition(field, value => true);
            }
        }
    }

    public enum TypDokumentu
    {
        Sprzedaz, FakturaSprzedazyKrajowa = Sprzedaz,
        ZbiorczaSprzedaz, HandlowyEszt = ZbiorczaSprzedaz,
        Zakup, FakturaZakupuKrajowa = Zakup,
        Rozchod, FakturaSprzedazyUE = Rozchod,
        Przychod, FakturaZakupuUE = Przychod,
        Magazynowy, DokumentMagazynowy = Magazynowy,
        KsiegowyPodstawowy, PolecenieKsiegowania = KsiegowyPodstawowy,
        ListaPlac,
        RozliczenieOkresowePDPKasa, Raport = RozliczenieOkresowePDPKasa,
        RozliczenieOkresowePDP, ESP = RozliczenieOkresowePDP
    }

    public enum StanEwidencji
    {
        Zatwierdzony,
        Bufor
    }

    public class DokEwidencja : Table<DokEwidencji>
    {
        public class Params
        {
            public FromTo Zakres { get; set; }
        }
    }

    public class DefinicjaDokumentu
    {
        public string Symbol { get; set; }
    }

    public class DokEwidencji : IRow
    {
        public TypDokumentu Typ { get; set; }
        public StanEwidencji Stan { get; set; }
        public bool Bufor => Stan == StanEwidencji.Bufor;
        public bool Exported { get; set; }
        public DefinicjaDokumentu Definicja { get; set; }
        public Date DataEwidencji { get; set; }
        public Date DataDokumentu { get; set; }
        public Date DataWplywu { get; set; }
        public Date DataOperacji { get; set; }
        public string NumerDokumentu { get; set; }
        public string Opis { get; set; }
        public Currency Wartosc { get; set; }
        public IPodmiot Podmiot { get; set; }
        public OddzialFirmy Oddzial { get; set; }
        public NagEwidencjiVAT NagEwidencjiVAT { get; set; }
        public List<Platnosc> Platnosci { get; } = new List<Platnosc>();
        public SubTable OpisAnalityczny { get; } = new SubTable();
        public List<Dekret> Dekrety { get; } = new List<Dekret>();
        public Features Features { get; } = new Features();
    }

    public class ElemOpisuAnalitycznego : IRow
    {
        public object Zrodlo { get; set; }
        public string Symbol { get; set; }
        public Currency Kwota { get; set; }
        public string Opis { get; set; }
        public string Wymiar { get; set; }
        public PozycjaBudzProj PozycjaBudzProj { get; set; }
        public Features Features { get; } = new Features();
    }

    public class PozycjaBudzProj
    {
        public string Symbol { get; set; }
        public string SymbolPozycji { get; set; }
    }

    public enum TypPodmiotu
    {
        Kontrahent,
        Pracownik
    }

    public enum StatusPodmiotu
    {
        Zwykły,
        Finalny
    }

    public enum RodzajPodmiotu
    {
        Kontrahenci,
        OsobaFizyczna,
        OsobaPrawna,
        Inne
    }

    public interface INipHost
    {
        string NIP { get; }
    }

    public interface IPodmiot : IRow
    {
        string Kod { get; }
        TypPodmiotu Typ { get; }
        string NazwaFormatowana { get; }
        StatusPodmiotu StatusPodmiotu { get; }
        RodzajPodmiotu RodzajPodmiotu { get; }
        Adres Adres { get; }
    }

    public class Adres
    {
        public string Ulica { get; set; } = "";
        public string NrDomu { get; set; } = "";
        public string NrLokalu { get; set; } = "";
        public string KodPocztowyS { get; set; } = "";
        public string Miejscowosc { get; set; } = "";
        public string Kraj { get; set; } = "";
    }
}
