// A stand-in for the host framework's Soneta.Kasa: cash registers, payments and settlements.
using Soneta.Business;
using Soneta.Core;
using Soneta.Types;

namespace Soneta.Kasa
{
    public class KasaModule
    {
        public static KasaModule GetInstance(ISessionable sessionable) => sessionable.Session.Kasa;

        public EwidencjeSP EwidencjeSP { get; } = new EwidencjeSP();
    }

    public class EwidencjeSP : Table<EwidencjaSP>
    {
        public Key<string, Table<EwidencjaSP>> WgSymbolu =>
            new Key<string, Table<EwidencjaSP>>(symbol => new Table<EwidencjaSP>(this.Where(e => e.Symbol == symbol).ToArray()));

        public View GetModernView(ModernViewArgs args) => CreateView();

        public class ModernViewArgs
        {
            public static ModernViewArgs Rozliczeniowe(bool rozliczeniowe) => new ModernViewArgs();
        }
    }

    public class EwidencjaSP
    {
        public int ID { get; set; }
        public string Symbol { get; set; }
        public string SymbolWaluty { get; set; } = "PLN";
    }

    public class SposobZaplaty
    {
        public string Nazwa { get; set; }
    }

    public enum KierunekPlatnosci
    {
        Przychod,
        Rozchod
    }

    public class Platnosc : IRow
    {
        public IPodmiot Podmiot { get; set; }
        public SposobZaplaty SposobZaplaty { get; set; }
        public Date Termin { get; set; }
        public Currency Kwota { get; set; }
        public Currency KwotaKsiegi { get; set; }
        public KierunekPlatnosci Kierunek { get; set; }
        public EwidencjaSP EwidencjaSP { get; set; }
        public SubTable OpisAnalityczny { get; } = new SubTable();
        public Features Features { get; } = new Features();
    }

    public abstract class Zaplata : IRow
    {
        public IPodmiot Podmiot { get; set; }
        public string NumerDokumentu { get; set; }
        public Date DataDokumentu { get; set; }
        public bool Zwrot { get; set; }
        public bool Rozliczana { get; set; }
        public bool KsiegujZbiorczo { get; set; }
        public SposobZaplaty SposobZaplaty { get; set; }
        public Currency Kwota { get; set; }
        public Currency KwotaRaportu { get; set; }
        public Currency KwotaKsiegi { get; set; }
        public EwidencjaSP EwidencjaSP { get; set; }
        public string NumeryDokumentow { get; set; }
        public string Opis { get; set; }
        public SubTable OpisAnalityczny { get; } = new SubTable();
        public Features Features { get; } = new Features();
    }

    public class Wplata : Zaplata
    {
    }

    public class Wyplata : Zaplata
    {
    }

    public class RaportESPEwidencja : DokEwidencji
    {
        public EwidencjaSP EwidencjaSP { get; set; }
        public List<Zaplata> Zaplaty { get; } = new List<Zaplata>();
    }
}
