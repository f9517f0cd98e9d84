// A stand-in for the host framework's Soneta.Ksiega: accounting periods, accounts, decrees and the
// account turnover worker.
using Soneta.Business;
using Soneta.Core;
using Soneta.Types;

namespace Soneta.Ksiega
{
    public class KsiegaModule
    {
        internal KsiegaModule(Session session)
        {
            Konta = new Konta(session);
        }

        public static KsiegaModule GetInstance(ISessionable sessionable) => sessionable.Session.Ksiega;

        public OkresyObrach OkresyObrach { get; } = new OkresyObrach();
        public Konta Konta { get; }
    }

    public class OkresObrachunkowy
    {
        public FromTo Okres { get; set; }
    }

    public class OkresyObrach : Table<OkresObrachunkowy>
    {
        public OkresObrachunkowy this[Date date] => this.FirstOrDefault(o => o.Okres.Contains(date));
    }

    public class KontoBase
    {
        public string Symbol { get; set; }
        public OkresObrachunkowy Okres { get; set; }
        public OddzialFirmy Oddzial { get; set; }
        public Session Session { get; internal set; }
        public override string ToString() => Symbol;
    }

    public class Konta(Session session) : Table<KontoBase>
    {
        public Key<OkresObrachunkowy, Table<KontoBase>> WgOkres =>
            new Key<OkresObrachunkowy, Table<KontoBase>>(okres => new Table<KontoBase>(this.Where(k => k.Okres == okres).ToArray()));

        public override void Add(KontoBase konto)
        {
            konto.Session = session;
            base.Add(konto);
        }
    }

    public enum StronaKsiegowania
    {
        Winien,
        Ma
    }

    public class Dekret
    {
        public List<ZapisKsiegowy> Zapisy { get; } = new List<ZapisKsiegowy>();
    }

    public class ZapisKsiegowy : IRow
    {
        public KontoBase Konto { get; set; }
        public Currency KwotaZapisu { get; set; }
        public string Opis { get; set; }
        public StronaKsiegowania Strona { get; set; }
        public Features Features { get; } = new Features();
    }

    public class PKEwidencja : DokEwidencji
    {
        public string NumerDodatkowy { get; set; }
    }

    public enum TypObrotu
    {
        Obr
    }

    /// <summary>
    /// The turnover of an account: the sums of the postings on it in the session's documents whose
    /// DataEwidencji lies in Param.Okres; without Param.Bufor the documents in Bufor are left out.
    /// </summary>
    public class ObrotyKontaWorker
    {
        public Params Param { get; set; }
        public KontoBase Konto { get; set; }
        public decimal ObrotyWn => Suma(StronaKsiegowania.Winien);
        public decimal ObrotyMa => Suma(StronaKsiegowania.Ma);

        private decimal Suma(StronaKsiegowania strona) => CoreModule.GetInstance(Konto.Session).DokEwidencja
            .Where(d => Param.Okres.Contains(d.DataEwidencji) && (Param.Bufor || !d.Bufor))
            .SelectMany(d => d.Dekrety).SelectMany(d => d.Zapisy)
            .Where(z => z.Konto == Konto && z.Strona == strona)
            .Sum(z => z.KwotaZapisu.Value);

        public class Params
        {
            public enum TypDziennika
            {
                Operacyjny
            }

            public TypDziennika ObrotyTypDziennika { get; set; }
            public TypObrotu Typ { get; set; }
            public bool Bufor { get; set; }
            public FromTo Okres { get; set; }
        }
    }
}
