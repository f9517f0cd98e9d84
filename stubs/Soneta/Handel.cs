// A stand-in for the host framework's Soneta.Handel: trade and warehouse documents in the register.
using Soneta.Core;

namespace Soneta.Handel
{
    public class HandlowyEwidencja : DokEwidencji
    {
        public string NrDokumentuK { get; set; }
    }

    public class MagazynEwidencja : DokEwidencji
    {
    }
}
