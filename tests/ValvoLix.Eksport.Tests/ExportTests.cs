/*
 * Exercises ExportWorker.Export through TestHost on the desktop and on the web. On the desktop it
 * writes the file named in the parameters and returns a count message. On the web it returns a
 * NamedStream holding the same Windows-1250 bytes. The other tests check three things: documents
 * get marked as exported after a successful run, already exported documents are counted when
 * ReEksport is on, and a failing run removes its partial file and leaves even earlier documents
 * unmarked.
 */
using System.Text;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Handel;
using Soneta.Types;
using Xunit;

namespace ValvoLix.Eksport.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The empty line comes before the document's record. The Polish letters in Opis make the
        /// encoding checks meaningful, because UTF-8 would need more than one byte for each of
        /// them.
        /// </summary>
        private static readonly string Expected = TestHost.Lines("", "\"DM\";\"PZ\";\"\";\"PZ/1\";10.5;;\"Żółw\";");

        private static TestHost WithDocument(bool desktop)
        {
            var host = new TestHost(desktop);
            var dm = TestHost.Dm("PZ/1");
            dm.Wartosc = new Currency(10.5m);
            dm.Opis = "Żółw";
            host.Dokumenty.Add(dm);
            return host;
        }

        [Fact]
        public void DesktopExportWritesTheFileInWindows1250()
        {
            var host = WithDocument(desktop: true);
            var prms = host.Params();
            // FromTo.Empty, as in TestHost.Text, lets every document of the register through the
            // period filter.
            prms.Okres = FromTo.Empty;
            // GetTempFileName creates an empty file, so the export writes over an existing file.
            prms.ExportFileName = Path.GetTempFileName();

            Assert.Equal("Liczba wyeksportowanych dokumentów: 1", host.Export(prms));
            var bytes = File.ReadAllBytes(prms.ExportFileName);
            // Comparing the character count with the byte count holds only for a
            // one-byte-per-character encoding, so a UTF-8 file would already fail here.
            Assert.Equal(Expected.Length, bytes.Length);
            Assert.Equal(Expected, Encoding.GetEncoding(1250).GetString(bytes));
        }

        [Fact]
        public void WebExportReturnsTheSameBytesAsADownload()
        {
            var host = WithDocument(desktop: false);
            var prms = host.Params();
            prms.Okres = FromTo.Empty;

            var stream = Assert.IsType<NamedStream>(host.Export(prms));
            // The expected name is built from today's date in the same format, so the test does
            // not depend on the day it runs.
            Assert.Equal($"Eksport_Txt_{DateTime.Today:yyyy_MM_dd}.txt", stream.FileName);
            Assert.Equal("Eksport TXT", stream.DialogCaptionHtml);
            Assert.Equal(Encoding.GetEncoding(1250).GetBytes(Expected), stream.Content);
        }

        [Fact]
        public void NewlyExportedDocumentsAreMarkedAndReexportedOnesCounted()
        {
            var host = new TestHost(desktop: true);
            var nowy = TestHost.Dm("A");
            var stary = TestHost.Dm("B");
            // B is already exported, so it gets in only because ReEksport is set below, and the
            // message counts it separately.
            stary.Exported = true;
            host.Dokumenty.Add(nowy);
            host.Dokumenty.Add(stary);
            var prms = host.Params();
            prms.Okres = FromTo.Empty;
            prms.ReEksport = true;
            prms.ExportFileName = Path.GetTempFileName();

            Assert.Equal("Liczba wyeksportowanych dokumentów: 2\n- w tym reeksportowanych: 1", host.Export(prms));
            // Only the new document is checked, since the other was marked already.
            Assert.True(nowy.Exported);
        }

        [Fact]
        public void FailedExportDeletesThePartialFileAndMarksNothing()
        {
            var host = new TestHost(desktop: true);
            var dobry = TestHost.Dm("A");
            host.Dokumenty.Add(dobry);
            // A sales invoice without a party cannot be written.
            host.Dokumenty.Add(TestHost.Dok<HandlowyEwidencja>(TypDokumentu.FakturaSprzedazyKrajowa, "FV/1"));
            var prms = host.Params();
            prms.Okres = FromTo.Empty;
            prms.ExportFileName = Path.GetTempFileName();

            Assert.Throws<NullReferenceException>(() => host.Export(prms));
            // The temp file existed before the export, so its absence shows the export deleted it.
            Assert.False(File.Exists(prms.ExportFileName));
            // A comes before the failing invoice in the register, yet it stays unmarked.
            Assert.False(dobry.Exported);
        }

        [Fact]
        public void WithoutMarkExportNothingIsMarked()
        {
            var host = new TestHost();
            var dm = TestHost.Dm("A");
            host.Dokumenty.Add(dm);

            // TestHost.Text exports on the web, so this also shows that marking does not depend on
            // the desktop.
            host.Text(p => p.MarkExport = false);
            Assert.False(dm.Exported);
        }
    }
}
