using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Licence;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Handel;
using Soneta.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoLix.Eksport.Tests
{
    /// <summary>
    /// The host's part in the tests: a session, the list's context, the parameters as the
    /// constructor leaves them at the licence check, and the action.
    /// </summary>
    internal sealed class TestHost
    {
        public static readonly FromTo Grudzien = new FromTo(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31));

        public readonly Session Session = new Session(new Login());
        public readonly Context Context;

        public TestHost(bool desktop = false)
        {
            BusApplication.Instance.Is365 = !desktop;
            Context = new Context(Session);
        }

        public DokEwidencja Dokumenty => CoreModule.GetInstance(Session).DokEwidencja;

        public ExportParams Params()
        {
            var prms = (ExportParams)RuntimeHelpers.GetUninitializedObject(typeof(ExportParams));
            var e = Assert.Throws<TargetInvocationException>(() =>
                typeof(ExportParams).GetConstructor(new[] { typeof(Context) }).Invoke(prms, new object[] { Context }));
            Assert.IsType<LicenceException>(e.InnerException);
            return prms;
        }

        public object Export(ExportParams prms) => new ExportWorker { ExpParams = prms }.Export();

        /// <summary>
        /// Exports on the web with every document of the register and gives the text.
        /// </summary>
        public string Text(Action<ExportParams> set = null)
        {
            var prms = Params();
            prms.Okres = FromTo.Empty;
            set?.Invoke(prms);
            return Encoding.GetEncoding(1250).GetString(((NamedStream)Export(prms)).Content);
        }

        public static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

        /// <summary>
        /// The numbers of the documents in an export, from their header records.
        /// </summary>
        public static string Numery(string text) => string.Join(",",
            Regex.Matches(text, "^\"(?:FS|DM|RKB)\";[^;]*;[^;]*;\"([^\"]*)\"", RegexOptions.Multiline).Select(m => m.Groups[1].Value));

        public static T Dok<T>(TypDokumentu typ, string numer, string symbol = "PZ") where T : DokEwidencji, new() =>
            new T { Typ = typ, Definicja = new DefinicjaDokumentu { Symbol = symbol }, NumerDokumentu = numer };

        public static MagazynEwidencja Dm(string numer) => Dok<MagazynEwidencja>(TypDokumentu.DokumentMagazynowy, numer);
    }
}
