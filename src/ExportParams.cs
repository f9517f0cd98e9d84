/*
 * Holds the options of the export action shown as a parameter form: which registers and document
 * kinds to export, which extra data to add, the period, the branch filter, account turnover
 * options and the target file name. On desktop the constructor first tries to restore the last
 * saved options from global file storage through SerialParams. If that fails, it takes the period
 * and branch from the calling context. Save writes the options back before each run. IsReadOnly
 * and IsVisible methods make fields editable only when the flags they depend on allow it, and
 * GetDokumentTypes turns the document flags into an array of TypDokumentu values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Soneta.Business;
using Soneta.Business.Licence;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Tools;
using Soneta.Types;
using Soneta.Business.UI;

namespace ValvoLix.Eksport
{
    /// <summary>
    /// The branch (Oddział) and sub-branch (ZPododdzialami) values come from OddziałParams; this
    /// class adds its own IsReadOnly and IsVisible rules for them.
    /// </summary>
    public class ExportParams : OddziałParams
    {
        /// <summary>
        /// Name of the settings file in FileStorageProvider.Global; LoadParams reads it and
        /// SaveParams overwrites it, so both must keep the same name and XML shape.
        /// </summary>
        private const string TechNameSettings = "ValvoLix.Eksport.settings.xml";

        /// <summary>
        /// Built once and shared, because constructing an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(SerialParams));

        /// <summary>
        /// These initial values match the SerialParams constructor defaults, so a fresh form and a
        /// settings file lacking an element give the same options.
        /// </summary>
        private bool eksportujEwidencje = true, dokZakup = true, dokSprzedaz = true, dokSprzedazZbiorcza = true, dokMagazyn = true, dokRaporty = true, dokWewnetrzne = true, dokPK = true, dokListaPlac = true;
        private bool auxDekrety = true, auxOa = true, auxOaOther = true, auxFeatures = true, auxPayments = true, auxAddresses = true, auxFinalNip = true;
        private bool eksportujZaznaczone, auxFeaturesAll;
        private bool markExport = true;
        private bool reEksport, inBufor;
        private string exportFileName = string.Empty;

        /// <summary>
        /// Null until chosen or restored; SaveParams stores it as a list of symbols.
        /// </summary>
        private EwidencjaSP[] limitESP;
        private bool accObroty;
        private string accFiltr = string.Empty;
        /// <summary>
        /// Turnover period; the Okres setter copies its value here, so changing Okres also resets
        /// AccOkres.
        /// </summary>
        private FromTo accOkres;

        private FromTo okres;

        public ExportParams(Context ctx) : base(ctx)
        {
            // Desktop means any non-365 application; it decides whether settings are persisted,
            // whether a file name is required and how Export writes its output.
            IsDesktop = !Soneta.Business.App.BusApplication.Instance.Is365;

            // The add-in licence under ExportWorker.TechName is checked before any option is
            // loaded.
            EnovaLicence.AddInLicenceCheck(Session.Login, "Soneta", ExportWorker.TechName, Date.Empty);

            if (IsDesktop)
            {
                // Hides the progress window while the form is open; ExportWorker.Export writes
                // SHOWWINDOW to the same log before the run.
                var progressLog = new Log("Progress");
                progressLog.WriteLine("HIDEWINDOW");
            }

            SerialParams sp = null;
            if (IsDesktop)
            {
                // Any failure while reading or applying saved settings resets sp to null, so the
                // context defaults below are used; fields InitFromSerial had already set before
                // the failure keep those values.
                try
                {
                    sp = LoadParams();
                    InitFromSerial(sp);
                }
                catch
                {
                    sp = null;
                }
            }

            // Without saved settings, the period comes from a register parameter object in the
            // context, if one exists. Branch values are copied only where the context's own branch
            // fields are visible and editable.
            if (sp == null)
            {
                var dokEwidencjaParams = ctx[typeof(DokEwidencja.Params), false] as DokEwidencja.Params;
                if (dokEwidencjaParams != null)
                {
                    okres = dokEwidencjaParams.Zakres;
                    accOkres = dokEwidencjaParams.Zakres;
                }

                var oddzial = ctx[typeof(OddziałParams), false] as OddziałParams;
                if (oddzial != null)
                {
                    if (oddzial.IsVisibleOddział() && !oddzial.IsReadOnlyOddział())
                        Oddział = oddzial.Oddział;
                    if (oddzial.IsVisibleZPododdzialami() && !oddzial.IsReadOnlyZPododdzialami())
                        ZPododdzialami = oddzial.ZPododdzialami;
                }
            }

            // On desktop this registers the verifier that requires a file name.
            AddFileNameVerifier();
        }

        /// <summary>
        /// Throws when the file is absent or cannot be deserialized; the constructor catches that.
        /// </summary>
        private static SerialParams LoadParams()
        {
            using (Stream s = FileStorageProvider.Global.GetStreamReader(TechNameSettings))
                return _serializer.Deserialize(s) as SerialParams;
        }

        /// <summary>
        /// Called by ExportWorker.Export before each run. Only desktop persists, and any error
        /// while writing is swallowed, so saving settings never stops the export.
        /// </summary>
        internal void Save()
        {
            try
            {
                if (IsDesktop)
                    SaveParams(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies saved values straight into the fields, skipping setters, except the branch
        /// fields, which go through the properties below.
        /// </summary>
        private void InitFromSerial(SerialParams sp)
        {
            eksportujEwidencje = sp.EksportujEwidencje;
            eksportujZaznaczone = sp.EksportujZaznaczone;
            okres = new FromTo(sp.OkresFrom, sp.OkresTo);
            dokMagazyn = sp.DokMagazyn;
            dokPK = sp.DokPK;
            dokListaPlac = sp.DokListaPlac;
            dokRaporty = sp.DokRaporty;
            dokSprzedaz = sp.DokSprzedaz;
            dokSprzedazZbiorcza = sp.DokSprzedazZbiorcza;
            dokWewnetrzne = sp.DokWewnetrzne;
            dokZakup = sp.DokZakup;
            auxDekrety = sp.AuxDekrety;
            auxFeatures = sp.AuxFeatures;
            auxFeaturesAll = sp.AuxFeaturesAll;
            auxOa = sp.AuxOa;
            auxOaOther = sp.AuxOaOther;
            auxPayments = sp.AuxPayments;
            auxAddresses = sp.AuxAddresses;
            auxFinalNip = sp.AuxFinalNip;
            inBufor = sp.InBufor;
            markExport = sp.MarkExport;
            reEksport = sp.ReEksport;
            exportFileName = sp.ExportFileName;
            accObroty = sp.AccObroty;
            accFiltr = sp.AccFiltr;
            accOkres = new FromTo(sp.AccOkresFrom, sp.AccOkresTo);

            // Saved cash register symbols are resolved against current data, and symbols that no
            // longer match a record are dropped, so limitESP may be shorter than the saved list.
            // With no saved symbols, limitESP keeps its current value.
            if (sp.LimitESP != null && sp.LimitESP.Count > 0)
            {
                var limitList = new List<EwidencjaSP>();
                KasaModule kasa = KasaModule.GetInstance(Session);
                foreach (string s in sp.LimitESP)
                {
                    EwidencjaSP p = kasa.EwidencjeSP.WgSymbolu[s].GetNext();
                    if (p != null)
                        limitList.Add(p);
                }
                limitESP = limitList.ToArray();
            }

            // The branch is restored only when the field is editable under the flags just loaded,
            // since IsReadOnlyOddział reads eksportujEwidencje and eksportujZaznaczone.
            if (!IsReadOnlyOddział())
            {
                OddziałItemType eType = sp.OddType;
                // A saved ID is looked up only for WybranyOddział. Example: OddType WybranyOddział
                // with an OddId that has no record gives oddzialFirmy null, so eType falls back to
                // RazemDostępne.
                OddzialFirmy oddzialFirmy = (eType == OddziałItemType.WybranyOddział) ? CoreModule.GetInstance(Session).OddzialyFirmy[sp.OddId] : null;
                if (oddzialFirmy == null && eType == OddziałItemType.WybranyOddział)
                    eType = OddziałItemType.RazemDostępne;

                switch (eType)
                {
                    case OddziałItemType.BezOddziału:
                        Oddział = new OddziałItem(OddziałItemType.BezOddziału, "[bez oddziału]");
                        break;
                    // OdpowiadającyWybranemuFiltrowi is restored as RazemDostępne; any type not
                    // listed leaves Oddział unchanged.
                    case OddziałItemType.OdpowiadającyWybranemuFiltrowi:
                    case OddziałItemType.RazemDostępne:
                        Oddział = new OddziałItem(OddziałItemType.RazemDostępne, "[razem dostępne]");
                        break;
                    case OddziałItemType.Dowolny:
                        Oddział = new OddziałItem(OddziałItemType.Dowolny, "[z oddziałem]");
                        break;
                    case OddziałItemType.WybranyOddział:
                        Oddział = new OddziałItem(OddziałItemType.WybranyOddział, oddzialFirmy);
                        break;
                }
            }

            if (!IsReadOnlyZPododdzialami())
                ZPododdzialami = sp.OddSub;
        }

        /// <summary>
        /// Builds the XML form from the public properties, the reverse of InitFromSerial.
        /// </summary>
        private static void SaveParams(ExportParams prms)
        {
            // OddId keeps the branch ID only for WybranyOddział and is 0 otherwise. LimitESP
            // starts as an empty list, so the serialized object never holds a null list.
            var sp = new SerialParams
            {
                AuxAddresses = prms.AuxAddresses,
                AuxDekrety = prms.AuxDekrety,
                AuxFeatures = prms.AuxFeatures,
                AuxFeaturesAll = prms.AuxFeaturesAll,
                AuxFinalNip = prms.AuxFinalNip,
                AuxOa = prms.AuxOa,
                AuxOaOther = prms.AuxOaOther,
                AuxPayments = prms.AuxPayments,
                DokMagazyn = prms.DokMagazyn,
                DokPK = prms.DokPK,
                DokListaPlac = prms.DokListaPlac,
                DokRaporty = prms.DokRaporty,
                DokSprzedaz = prms.DokSprzedaz,
                DokSprzedazZbiorcza = prms.DokSprzedazZbiorcza,
                DokWewnetrzne = prms.DokWewnetrzne,
                DokZakup = prms.DokZakup,
                EksportujZaznaczone = prms.EksportujZaznaczone,
                ExportFileName = prms.ExportFileName,
                InBufor = prms.InBufor,
                OkresFrom = prms.Okres.From,
                OkresTo = prms.Okres.To,
                ReEksport = prms.ReEksport,
                MarkExport = prms.MarkExport,
                EksportujEwidencje = prms.EksportujEwidencje,
                AccObroty = prms.AccObroty,
                AccFiltr = prms.AccFiltr,
                AccOkresFrom = prms.AccOkres.From,
                AccOkresTo = prms.AccOkres.To,
                OddType = prms.OddziałTyp,
                OddId = (prms.OddziałTyp == OddziałItemType.WybranyOddział) ? prms.OddziałPtr.ID : 0,
                OddSub = prms.ZPododdzialami,
                LimitESP = new List<string>()
            };

            // Cash registers are stored by Symbol, which InitFromSerial resolves back through
            // WgSymbolu.
            if (prms.LimitESP != null && prms.LimitESP.Length > 0)
                foreach (var esp in prms.LimitESP)
                    sp.LimitESP.Add(esp.Symbol);

            using (Stream s = FileStorageProvider.Global.GetStreamWriter(TechNameSettings, null))
                _serializer.Serialize(s, sp);
        }

        #region Ekran

        /// <summary>
        /// Most IsReadOnly methods below read this flag, so its setter raises OnChanged.
        /// </summary>
        public bool EksportujEwidencje
        {
            get { return eksportujEwidencje; }
            set { eksportujEwidencje = value; OnChanged(); }
        }

        /// <summary>
        /// When set, the period, the document kind flags, the branch fields and the cash register
        /// limit become read-only.
        /// </summary>
        public bool EksportujZaznaczone
        {
            get { return eksportujZaznaczone; }
            set { eksportujZaznaczone = value; OnChanged(); }
        }

        /// <summary>
        /// An empty range is stored as FromTo.All. The value is also copied into accOkres, so a
        /// different turnover period must be assigned to AccOkres after Okres.
        /// </summary>
        public FromTo Okres
        {
            get { return okres; }
            set { okres = value == FromTo.Empty ? FromTo.All : value; accOkres = okres; OnChanged(); }
        }

        public bool ReEksport
        {
            get { return reEksport; }
            set { reEksport = value; }
        }

        public bool InBufor
        {
            get { return inBufor; }
            set { inBufor = value; }
        }

        public bool MarkExport
        {
            get { return markExport; }
            set { markExport = value; }
        }

        /// <summary>
        /// Hides the base property to add OnChanged after each assignment; the constructor and
        /// InitFromSerial set the branch through this setter.
        /// </summary>
        public OddziałItem Oddział
        {
            get
            {
                return base.Oddział;
            }
            set
            {
                base.Oddział = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Passes straight through to the base property without OnChanged.
        /// </summary>
        public bool ZPododdzialami
        {
            get
            {
                return base.ZPododdzialami;
            }
            set
            {
                base.ZPododdzialami = value;
            }
        }

        public bool DokZakup
        {
            get { return dokZakup; }
            set { dokZakup = value; OnChanged(); }
        }

        public bool DokSprzedaz
        {
            get { return dokSprzedaz; }
            set { dokSprzedaz = value; OnChanged(); }
        }

        public bool DokSprzedazZbiorcza
        {
            get { return dokSprzedazZbiorcza; }
            set { dokSprzedazZbiorcza = value; OnChanged(); }
        }

        public bool DokWewnetrzne
        {
            get { return dokWewnetrzne; }
            set { dokWewnetrzne = value; OnChanged(); }
        }

        public bool DokMagazyn
        {
            get { return dokMagazyn; }
            set { dokMagazyn = value; OnChanged(); }
        }

        public bool DokPK
        {
            get { return dokPK; }
            set { dokPK = value; OnChanged(); }
        }

        public bool DokListaPlac
        {
            get { return dokListaPlac; }
            set { dokListaPlac = value; OnChanged(); }
        }

        public bool AuxDekrety
        {
            get { return auxDekrety; }
            set { auxDekrety = value; }
        }

        /// <summary>
        /// IsReadOnlyAuxOaOther depends on this flag.
        /// </summary>
        public bool AuxOa
        {
            get { return auxOa; }
            set { auxOa = value; OnChanged(); }
        }

        public bool AuxOaOther
        {
            get { return auxOaOther; }
            set { auxOaOther = value; }
        }

        /// <summary>
        /// IsReadOnlyAuxFeaturesAll depends on this flag.
        /// </summary>
        public bool AuxFeatures
        {
            get { return auxFeatures; }
            set { auxFeatures = value; OnChanged(); }
        }

        public bool AuxFeaturesAll
        {
            get { return auxFeaturesAll; }
            set { auxFeaturesAll = value; }
        }

        public bool AuxPayments
        {
            get { return auxPayments; }
            set { auxPayments = value; }
        }

        public bool AuxAddresses
        {
            get { return auxAddresses; }
            set { auxAddresses = value; }
        }

        public bool AuxFinalNip
        {
            get { return auxFinalNip; }
            set { auxFinalNip = value; }
        }

        /// <summary>
        /// IsReadOnlyLimitESP depends on this flag.
        /// </summary>
        public bool DokRaporty
        {
            get { return dokRaporty; }
            set { dokRaporty = value; OnChanged(); }
        }

        /// <summary>
        /// Saved and restored by symbol; see SaveParams and InitFromSerial.
        /// </summary>
        public EwidencjaSP[] LimitESP
        {
            get { return limitESP; }
            set { limitESP = value; OnChanged(); }
        }

        /// <summary>
        /// Each assignment calls AddFileNameVerifier, which on desktop adds a new FileNameVerifier
        /// to the session.
        /// </summary>
        public string ExportFileName
        {
            get { return exportFileName; }
            set { exportFileName = value; AddFileNameVerifier(); }
        }

        /// <summary>
        /// IsReadOnlyAccFiltr and IsReadOnlyAccOkres depend on this flag.
        /// </summary>
        public bool AccObroty
        {
            get { return accObroty; }
            set { accObroty = value; OnChanged(); }
        }

        [Dictionary("eTXT.AccFiltr", ManualList = true)]
        public string AccFiltr
        {
            get { return accFiltr; }
            set { accFiltr = value; OnChanged(); }
        }

        /// <summary>
        /// As with Okres, an empty range becomes FromTo.All, but this setter leaves Okres
        /// unchanged.
        /// </summary>
        public FromTo AccOkres
        {
            get { return accOkres; }
            set { accOkres = value == FromTo.Empty ? FromTo.All : value; OnChanged(); }
        }

        /// <summary>
        /// Set once in the constructor and read-only afterwards.
        /// </summary>
        internal bool IsDesktop { get; }

        private void AddFileNameVerifier()
        {
            if (IsDesktop)
                Session.Verifiers.Add(new FileNameVerifier(this));
        }

        /// <summary>
        /// Session verifier that reports an error while ExportFileName is blank on desktop.
        /// </summary>
        private class FileNameVerifier : Verifier
        {
            private readonly ExportParams prms;

            public FileNameVerifier(ExportParams prms)
            {
                this.prms = prms;
            }
            public override string Description { get { return "Nazwa pliku eksportu jest wymagana."; } }
            public override VerifierType Type { get { return VerifierType.Error; } }
            public override object Source { get { return prms; } }
            /// <summary>
            /// Only a change to the ExportFileName property triggers this check.
            /// </summary>
            protected override bool IsAccept(object data, string property, VerifierAction action)
            {
                return action == VerifierAction.Change && property == "ExportFileName";
            }
            protected override bool IsValid()
            {
                // Outside desktop a name is never required, because Export then returns the output
                // as a NamedStream instead of writing a file.
                return (!prms.IsDesktop || !string.IsNullOrWhiteSpace(prms.ExportFileName));
            }
        }

        /// <summary>
        /// Each IsReadOnly and IsVisible method below is paired by name with the property it
        /// governs. The period is fixed when registers are not exported or when only selected ones
        /// are.
        /// </summary>
        public bool IsReadOnlyOkres()
        {
            return !eksportujEwidencje || eksportujZaznaczone;
        }

        public bool IsReadOnlyOddział()
        {
            // Editable only when registers are exported, not limited to selected ones, and the
            // base allows editing; it is read-only whenever the base hides the field. Example:
            // eksportujEwidencje true, eksportujZaznaczone false, with the base editable and
            // visible, gives false, so the branch can be chosen.
            return !(eksportujEwidencje && !eksportujZaznaczone && !base.IsReadOnlyOddział()) || !base.IsVisibleOddział();
        }

        public bool IsVisibleOddział()
        {
            // Always visible here; the base visibility only feeds the read-only rule above.
            return true;
        }

        public bool IsReadOnlyZPododdzialami()
        {
            return !(eksportujEwidencje && !eksportujZaznaczone && !base.IsReadOnlyZPododdzialami()) || !base.IsVisibleZPododdzialami();
        }

        public bool IsVisibleZPododdzialami()
        {
            return true;
        }

        public bool IsReadOnlyInBufor()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyMarkExport()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyReEksport()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyEksportujZaznaczone()
        {
            return !eksportujEwidencje;
        }

        /// <summary>
        /// Document kind flags apply only to a full register export, not to the selected-records
        /// mode.
        /// </summary>
        public bool IsReadOnlyDokZakup()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokSprzedaz()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokSprzedazZbiorcza()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokWewnetrzne()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokMagazyn()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokPK()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokListaPlac()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyDokRaporty()
        {
            return eksportujZaznaczone || !eksportujEwidencje;
        }

        public bool IsReadOnlyAuxDekrety()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyAuxOa()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyAuxOaOther()
        {
            // Fixed while AuxOa is off.
            return !eksportujEwidencje || !auxOa;
        }

        public bool IsReadOnlyAuxFeatures()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyAuxFeaturesAll()
        {
            // Fixed while AuxFeatures is off.
            return !eksportujEwidencje || !auxFeatures;
        }

        public bool IsReadOnlyAuxPayments()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyAuxAddresses()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyAuxFinalNip()
        {
            return !eksportujEwidencje;
        }

        public bool IsReadOnlyLimitESP()
        {
            // The cash register limit is editable only in a full register export with DokRaporty
            // on.
            return (eksportujZaznaczone || !eksportujEwidencje) || !dokRaporty;
        }

        public object GetListLimitESP()
        {
            // Source list for choosing LimitESP: the modern view of cash registers built with
            // ModernViewArgs.Rozliczeniowe(true).
            return KasaModule.GetInstance(this).EwidencjeSP.GetModernView(EwidencjeSP.ModernViewArgs.Rozliczeniowe(true));
        }

        public bool IsReadOnlyAccFiltr()
        {
            // The turnover filter and period are editable only while AccObroty is on.
            return !accObroty;
        }

        public bool IsReadOnlyAccOkres()
        {
            return !accObroty;
        }

        #endregion

        /// <summary>
        /// Maps each enabled document flag to its TypDokumentu values, in the order of the if
        /// statements; DokWewnetrzne and DokRaporty add two values each. With every flag on the
        /// array has 10 entries, and with all off it is empty.
        /// </summary>
        internal object[] GetDokumentTypes()
        {
            var typy = new List<object>();
            if (dokSprzedaz) typy.Add(TypDokumentu.Sprzedaz);
            if (dokSprzedazZbiorcza) typy.Add(TypDokumentu.ZbiorczaSprzedaz);
            if (dokZakup) typy.Add(TypDokumentu.Zakup);
            if (dokWewnetrzne) { typy.Add(TypDokumentu.Rozchod); typy.Add(TypDokumentu.Przychod); }
            if (dokMagazyn) typy.Add(TypDokumentu.Magazynowy);
            if (dokPK) typy.Add(TypDokumentu.KsiegowyPodstawowy);
            if (dokListaPlac) typy.Add(TypDokumentu.ListaPlac);
            if (dokRaporty) { typy.Add(TypDokumentu.RozliczenieOkresowePDP); typy.Add(TypDokumentu.RozliczenieOkresowePDPKasa); }
            return typy.ToArray();
        }
    }
}
