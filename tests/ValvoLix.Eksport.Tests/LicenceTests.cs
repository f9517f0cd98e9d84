/*
 * Constructing ExportParams on a plain session must raise a LicenceException whose message
 * contains ExportWorker.TechName.
 */
using Soneta.Business;
using Soneta.Business.Licence;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void CreatingParamsIsRefusedNamingTheAddIn()
        {
            var context = new Context(new Session(new Login()));
            var e = Assert.Throws<LicenceException>(() => new ExportParams(context));
            Assert.Contains(ExportWorker.TechName, e.Message);
        }
    }
}
