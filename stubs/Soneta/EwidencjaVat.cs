// A stand-in for the host framework's Soneta.EwidencjaVat: VAT headers and lines, EU invoices.
using Soneta.Business;
using Soneta.Core;
using Soneta.Types;

namespace Soneta.EwidencjaVat
{
    public class FWUEEwidencja : DokEwidencji
    {
    }

    public class DefinicjaPowstaniaObowiazku
    {
        public string Kod { get; set; }
    }

    public class NagEwidencjiVAT
    {
        public DefinicjaPowstaniaObowiazku DefinicjaPowstaniaObowiazku { get; set; }
        public Date DataPowstania { get; set; }
        public List<ElemEwidencjiVAT> Elementy { get; } = new List<ElemEwidencjiVAT>();
    }

    public class ElemEwidencjiVAT : IRow
    {
        public Stawka Stawka { get; set; } = new Stawka();
        public Currency Netto { get; set; }
        public Currency VAT { get; set; }
        public Currency Brutto { get; set; }
        public RodzajVAT Rodzaj { get; set; }
        public OdliczeniaVAT Odliczenia { get; set; }
        public DefinicjaPowstaniaObowiazku DefinicjaPowstaniaObowiazku { get; set; }
        public Date DataPowstania { get; set; }
        public DzialalnoscGospodarcza DzialalnoscGosp { get; set; }
        public SubTable OpisAnalityczny { get; } = new SubTable();
        public Features Features { get; } = new Features();
    }

    public class Stawka
    {
        // A fraction: 0.23 for 23%.
        public decimal Procent { get; set; }
        public StatusStawki Status { get; set; }
    }

    public enum StatusStawki
    {
        Opodatkowana
    }

    public enum RodzajVAT
    {
        Towary
    }

    public enum OdliczeniaVAT
    {
        Tak
    }

    public enum DzialalnoscGospodarcza
    {
        Opodatkowana
    }
}
