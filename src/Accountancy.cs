using Soneta.Business;
using Soneta.Ksiega;
using System.Collections;
using System.Collections.Generic;

namespace ValvoLix.Eksport
{
    class Accountancy
    {
        private readonly ExportParams prms;
        private Soneta.Ksiega.ObrotyKontaWorker okw;
        private Soneta.Ksiega.OkresObrachunkowy okres;

        internal Accountancy(ExportParams prms)
        {
            this.prms = prms;
        }

        public IEnumerable<Soneta.Ksiega.ObrotyKontaWorker> Items
        {
            get
            {
                if (okres == null)
                    CalcOkres();
                if (okw == null)
                    okw = new Soneta.Ksiega.ObrotyKontaWorker()
                        {
                            Param = new Soneta.Ksiega.ObrotyKontaWorker.Params()
                                {
                                    ObrotyTypDziennika = Soneta.Ksiega.ObrotyKontaWorker.Params.TypDziennika.Operacyjny,
                                    Typ = Soneta.Ksiega.TypObrotu.Obr,
                                    Bufor = true,
                                    Okres = prms.AccOkres
                                }
                        };
                foreach (Soneta.Ksiega.KontoBase konto in GetKonta())
                {
                    okw.Konto = konto;
                    // Accounts with no debit and no credit turnover in the range are left out of
                    // the export.
                    if (okw.ObrotyWn == 0 && okw.ObrotyMa == 0)
                        continue;
                    // The same worker instance is yielded for every account, so consumers must
                    // read its figures before advancing; storing the items keeps only the last
                    // account.
                    yield return okw;
                }
            }
        }

        private void CalcOkres()
        {
            // The period is looked up by the range's end date, so a range spanning two periods
            // uses the later one.
            this.okres = KsiegaModule.GetInstance(prms.Session).OkresyObrach[prms.AccOkres.To];
            if (this.okres == null)
                throw new BusException(string.Format("Nie znaleziono okresu obrachunkowego dla okresu {0}", prms.AccOkres));
        }

        private ICollection GetKonta()
        {
            var view = KsiegaModule.GetInstance(prms).Konta.WgOkres[okres].CreateView();
            view.Condition &= prms.GetCondition("Oddzial");

            // The user filter is optional; an empty value adds no extra condition beyond the
            // branch limit.
            if (!string.IsNullOrEmpty(prms.AccFiltr))
                view.Condition &= RowCondition.Compile(prms.AccFiltr);
            return view;
        }
    }
}
