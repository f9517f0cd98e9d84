/*
 * Runs the export as a progress action on the ExportParams taken from the context: it saves the
 * options, shows the progress window, lets Exporter write the text and optionally marks the
 * exported documents. On desktop the text goes straight to the chosen file and the exporter
 * summary is returned. Otherwise the text is built in memory and returned as a NamedStream. Both
 * paths encode the text as code page 1250.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Types;

namespace ValvoLix.Eksport
{
    sealed class ExportWorker
    {
        /// <summary>
        /// Also used by ExportParams for the licence check.
        /// </summary>
        public const string TechName = "ValvoLix.Eksport";
        public const string ActionName = "Eksport do ValvoLix...";

        [Context]
        public ExportParams ExpParams { get; set; }

        [Action(ActionName, Icon = ActionIcon.Excel, Mode = ActionMode.Progress)]
        public object Export()
        {
            // Options are saved first, so they persist even when the export fails.
            ExpParams.Save();
            var progr = new Log("Progress");
            progr.WriteLine("SHOWWINDOW");
            if (ExpParams.IsDesktop)
            {
                // The append argument is false, so an existing file is overwritten.
                using (var sw = new System.IO.StreamWriter(ExpParams.ExportFileName, false, Encoding.GetEncoding(1250)))
                {
                    try
                    {
                        return ExportCore(sw, progr);
                    }
                    catch
                    {
                        // The writer is closed so the partial file can be deleted before
                        // rethrowing; a failed run leaves no output file.
                        sw.Close();
                        System.IO.File.Delete(ExpParams.ExportFileName);
                        throw;
                    }
                }
            }
            else
            {
                // Here the summary from ExportCore is discarded and the file content is returned
                // instead.
                string eks;
                using (var sw = new System.IO.StringWriter())
                {
                    ExportCore(sw, progr);
                    eks = sw.ToString();
                }
                var buf = Encoding.GetEncoding(1250).GetBytes(eks);
                // The file name carries today's date in yyyy_MM_dd form.
                return new NamedStream(string.Format("Eksport_Txt_{0:yyyy_MM_dd}.txt", Date.Today), buf) { DialogCaptionHtml = "Eksport TXT" };
            }
        }

        private object ExportCore(System.IO.TextWriter stream, Log log)
        {
            // Exporter fills this list during ExecuteExport; only its entries are marked
            // afterwards.
            var dokeList = new List<DokEwidencji>();
            var exporter = new Exporter(ExpParams, stream);
            exporter.ExecuteExport(dokeList, log);
            // Marking requires both MarkExport and EksportujEwidencje.
            if (ExpParams.MarkExport && ExpParams.EksportujEwidencje)
            {
                log.WriteLine("Oznaczanie wyeskportowanych dokumentów...");
                // All documents are marked inside one transaction opened by Session.Logout(true)
                // and committed once; the session is saved afterwards to persist the change.
                using (var trans = ExpParams.Session.Logout(true))
                {
                    foreach (var doc in dokeList)
                        doc.Exported = true;
                    trans.Commit();
                }
                ExpParams.Session.Save();
            }
            return exporter.Summary;
        }
    }
}
