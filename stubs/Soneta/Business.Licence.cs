// A stand-in for the host framework's Soneta.Business.Licence. The licence check always refuses.
using Soneta.Types;

namespace Soneta.Business.Licence
{
    public static class EnovaLicence
    {
        public static void AddInLicenceCheck(Login login, string producer, string techName, Date date) =>
            throw new LicenceException($"Brak licencji na dodatek {techName} producenta {producer}.");
    }

    public class LicenceException : Exception
    {
        public LicenceException(string message) : base(message)
        {
        }
    }
}
