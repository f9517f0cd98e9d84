/*
 * Plain XML-serializable copy of the ExportParams options, written by ExportParams.SaveParams and
 * read back by LoadParams and InitFromSerial.
 */
using System;
using System.Collections.Generic;

namespace ValvoLix.Eksport
{
    /// <summary>
    /// Public, with a public parameterless constructor and settable properties, as XmlSerializer
    /// requires.
    /// </summary>
    public sealed class SerialParams
    {
        public bool EksportujEwidencje { get; set; }
        public bool EksportujZaznaczone { get; set; }
        public bool ReEksport { get; set; }
        public bool InBufor { get; set; }
        public bool MarkExport { get; set; }
        /// <summary>
        /// The DateTime halves of the FromTo periods; InitFromSerial rebuilds a FromTo from each
        /// pair.
        /// </summary>
        public DateTime OkresFrom { get; set; }
        public DateTime OkresTo { get; set; }
        public bool DokZakup { get; set; }
        public bool DokSprzedaz { get; set; }
        public bool DokSprzedazZbiorcza { get; set; }
        public bool DokMagazyn { get; set; }
        public bool DokRaporty { get; set; }
        public bool DokWewnetrzne { get; set; }
        public bool DokPK { get; set; }
        public bool DokListaPlac { get; set; }
        /// <summary>
        /// OddId matters only when OddType is WybranyOddział; otherwise SaveParams writes 0.
        /// </summary>
        public Soneta.Core.OddziałItemType OddType { get; set; }
        public Int32 OddId { get; set; }
        public bool OddSub { get; set; }
        public bool AuxDekrety { get; set; }
        public bool AuxOa { get; set; }
        public bool AuxOaOther { get; set; }
        public bool AuxFeatures { get; set; }
        public bool AuxFeaturesAll { get; set; }
        public bool AuxPayments { get; set; }
        public bool AuxAddresses { get; set; }
        public bool AuxFinalNip { get; set; }
        /// <summary>
        /// Holds cash register symbols, not IDs; InitFromSerial resolves them and skips any that
        /// match no record.
        /// </summary>
        public List<string> LimitESP { get; set; }
        public string ExportFileName { get; set; }
        public bool AccObroty { get; set; }
        public string AccFiltr { get; set; }
        public DateTime AccOkresFrom { get; set; }
        public DateTime AccOkresTo { get; set; }

        /// <summary>
        /// These defaults equal the ExportParams field initializers. XmlSerializer keeps
        /// constructor values for elements missing from the file, so such elements load with the
        /// same values a fresh form has.
        /// </summary>
        public SerialParams()
        {
            EksportujEwidencje = true;
            MarkExport = true;
            DokZakup = true;
            DokSprzedaz = true;
            DokSprzedazZbiorcza = true;
            DokMagazyn = true;
            DokRaporty = true;
            DokWewnetrzne = true;
            DokPK = true;
            DokListaPlac = true;
            AuxDekrety = true;
            AuxOa = true;
            AuxOaOther = true;
            AuxFeatures = true;
            AuxFeaturesAll = false;
            AuxPayments = true;
            AuxAddresses = true;
            AuxFinalNip = true;
            AccObroty = false;
            AccFiltr = "";
        }
    }
}
