// A stand-in for the host framework's Soneta.Place: payroll lists in the register.
using Soneta.Core;

namespace Soneta.Place
{
    public class ListaPlacEwidencja : DokEwidencji
    {
    }
}
