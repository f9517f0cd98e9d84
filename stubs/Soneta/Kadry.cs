// A stand-in for the host framework's Soneta.Kadry: the employee.
using Soneta.Business;
using Soneta.Core;

namespace Soneta.Kadry
{
    public class Pracownik : IPodmiot, INipHost
    {
        public string Kod { get; set; }
        public string NIP { get; set; }
        public TypPodmiotu Typ => TypPodmiotu.Pracownik;
        public string NazwaFormatowana { get; set; }
        public StatusPodmiotu StatusPodmiotu { get; set; }
        public RodzajPodmiotu RodzajPodmiotu { get; set; }
        public Adres Adres { get; set; } = new Adres();
        public Features Features { get; } = new Features();

        // The employee's latest record.
        public PracHistoria Last { get; } = new PracHistoria();
    }

    public class PracHistoria
    {
        public string PESEL { get; set; }
    }
}
