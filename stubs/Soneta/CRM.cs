// A stand-in for the host framework's Soneta.CRM: the contractor.
using Soneta.Business;
using Soneta.Core;

namespace Soneta.CRM
{
    public class Kontrahent : IPodmiot, INipHost
    {
        public string Kod { get; set; }
        public string NIP { get; set; }
        public TypPodmiotu Typ => TypPodmiotu.Kontrahent;
        public string NazwaFormatowana { get; set; }
        public StatusPodmiotu StatusPodmiotu { get; set; }
        public RodzajPodmiotu RodzajPodmiotu { get; set; }
        public Adres Adres { get; set; } = new Adres();
        public Features Features { get; } = new Features();
    }
}
