/*
 * Writes accounting records to a text stream as semicolon-separated lines, one line per record:
 * either a turnover summary for a period or one block per selected evidence document.
 * ExecuteExport picks the documents through EnumerateDocs and passes each one to the
 * ExportToStream overload for its document type. Each block writes its branch, subject, header,
 * feature, VAT, payment, analytical and posting lines through the WriteProperty helpers. The
 * atBeginning flag is shared state that tells the writers whether a separator is needed before the
 * next field. lastOddzial and the two subject-code sets keep their values across documents, so
 * ODD, KON and PRAC lines are not written again while they stay unchanged. Defining DEBUG here
 * keeps the Debug.Assert checks on line boundaries active in this file.
 */
#define DEBUG

using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Globalization;

using Soneta.Business;
using Soneta.Types;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Handel;
using Soneta.EwidencjaVat;
using Soneta.CRM;
using Soneta.Place;
using Soneta.Kadry;

namespace ValvoLix.Eksport
{
	public sealed class Exporter
	{
		public Exporter(ExportParams prms, TextWriter stream) {
			_prms = prms;
			_stream = stream;
		}
		
		/// <summary>
		/// The second line, with the re-exported count, appears only when ReEksport is set. Both
		/// counts include the turnover block if one was written.
		/// </summary>
		public string Summary {
			get { return String.Format(_prms.ReEksport ? "Liczba wyeksportowanych dokumentów: {0}\n- w tym reeksportowanych: {1}" : "Liczba wyeksportowanych dokumentów: {0}", exportedDocs, reexportedDocs); }
		}

		/// <summary>
		/// Writes the turnover block first when AccObroty is set, and that block counts as one
		/// exported document. Documents not yet marked Exported are added to docs; documents that
		/// were already exported only raise reexportedDocs. A progress line is logged after every
		/// 100 documents, counting the turnover block.
		/// </summary>
		internal void ExecuteExport(IList<DokEwidencji> docs, Soneta.Business.Log log) {
			if (_prms.AccObroty) {
				ExportToStream(new Accountancy(_prms));
				exportedDocs++;
			}
			if (_prms.EksportujEwidencje) {
				log.WriteLine("Wyszukiwanie ewidencji ...");
				foreach (DokEwidencji dok in EnumerateDocs(_prms)) {
					ExportToStream(dok);
					if (dok.Exported) reexportedDocs++;
					else docs.Add(dok);
					if (++exportedDocs % 100 == 0) log.WriteLine("Wyeskportowanych dokumentów: " + exportedDocs);
				}
			}
		}

		const string DekretStronaWinien = "WN";
		const string DekretStronaMa = "MA";

		/// <summary>
		/// This is a lazy iterator, so the view is built and read only while ExecuteExport loops
		/// over it. The selected-documents path uses only the MatchesPrms checks: it skips the
		/// period condition, the extra condition from GetCondition and the ESP limit that apply to
		/// the view path.
		/// </summary>
		IEnumerable<DokEwidencji> EnumerateDocs(ExportParams prms) {
			if (prms.EksportujZaznaczone) {
				DokEwidencji[] zaznDok = prms.Context[typeof(DokEwidencji[]), false] as DokEwidencji[];
				// If nothing is selected, or the context holds no array, no documents are yielded.
				// The export then writes nothing for the evidence documents.
				if (zaznDok != null && zaznDok.Length > 0) {
					foreach (DokEwidencji dok in zaznDok) {
						if (MatchesPrms(dok, prms))
							yield return dok;
					}
				}
			} else {
				View view = CoreModule.GetInstance(prms).DokEwidencja.CreateView();
				if (prms.Okres != FromTo.All)
					view.Condition &= new FieldCondition.Contain("DataEwidencji", prms.Okres);
				if (!prms.ReEksport)
					view.Condition &= new FieldCondition.NotEqual("Exported", true);
				if (!prms.InBufor)
					view.Condition &= new FieldCondition.NotEqual("Stan", StanEwidencji.Bufor);
				view.Condition &= new FieldCondition.In("Typ", prms.GetDokumentTypes());
				view.Condition &= prms.GetCondition();
				foreach (DokEwidencji dok in view.Cast<DokEwidencji>()) {
					if (MatchesESP(dok)) {
						yield return dok;
					}
				}
			}
		}

		/// <summary>
		/// Rejects already exported documents unless re-export is on, and buffered documents unless
		/// InBufor is on. It then accepts only the ten document types that the ExportToStream
		/// switch can handle.
		/// </summary>
		static bool MatchesPrms(DokEwidencji dok, ExportParams prms) {
			if (dok.Exported && !prms.ReEksport) {
				return false;
			}
			if (dok.Bufor && !prms.InBufor) {
				return false;
			}
			return dok.Typ == TypDokumentu.FakturaSprzedazyKrajowa || dok.Typ == TypDokumentu.FakturaZakupuKrajowa || dok.Typ == TypDokumentu.FakturaSprzedazyUE
				|| dok.Typ == TypDokumentu.FakturaZakupuUE || dok.Typ == TypDokumentu.PolecenieKsiegowania || dok.Typ == TypDokumentu.DokumentMagazynowy
				|| dok.Typ == TypDokumentu.ListaPlac || dok.Typ == TypDokumentu.HandlowyEszt
				|| dok.Typ == TypDokumentu.Raport || dok.Typ == TypDokumentu.ESP;
		}

		/// <summary>
		/// Documents other than reports and ESP always pass, and so does every document when
		/// LimitESP is null or empty. Otherwise the report's cash register must match one in the
		/// limit by ID. For example, with a limit of {register 7}, a report on register 9 is
		/// skipped.
		/// </summary>
		bool MatchesESP(DokEwidencji dok) {
			if (dok.Typ != TypDokumentu.Raport && dok.Typ != TypDokumentu.ESP) {
				return true;
			}
			if (_prms.LimitESP == null || _prms.LimitESP.Length == 0) {
				return true;
			}
			RaportESPEwidencja dokRap = (RaportESPEwidencja)dok;
			System.Diagnostics.Debug.Assert(dokRap.EwidencjaSP != null);
			return Array.Exists(_prms.LimitESP, delegate(EwidencjaSP esp) { return esp.ID == dokRap.EwidencjaSP.ID; });
		}


		/// <summary>
		/// Formats the message, adds the fixed prefix and throws the ApplicationException itself,
		/// so this method never returns a value to its callers.
		/// </summary>
		static Exception GetException(string msg, params object[] msgParams) {
			throw new ApplicationException("Eksport od ValvoLix. Błąd: " + String.Format(msg, msgParams));
		}

		#region Eksport konkretnych ewidencji

		/// <summary>
		/// Writes a PK header dated at the end of AccOkres, then one POZ line per account side with
		/// a non-zero turnover. An account with 120 WN and 80 MA produces two lines, and an account
		/// with zero on both sides produces none. No ODD line is written for this block.
		/// </summary>
		void ExportToStream(Accountancy acc) {
			WriteSepLine();
			WriteProperty("PK"); WriteProperty("PKE");
			WriteProperty(_prms.AccOkres.To);	// data dekretu
			WriteProperty("PK"); WriteProperty(0);
			WriteProperty(_prms.AccOkres.To);	// data operacji
			WriteProperty(String.Empty);
			WriteProperty(0);			// status
			WriteProperty(String.Format("Obroty kont za okres {0}", _prms.AccOkres));
			WriteEndLine();

			foreach (ObrotyKontaWorker wor in acc.Items) {
				if (wor.ObrotyWn != 0) {
					WriteProperty("POZ");
					WriteProperty(wor.Konto.Symbol);
					WriteProperty(wor.ObrotyWn);
					WriteProperty(String.Format("Obroty winien za okres {0}", _prms.AccOkres));
					WriteProperty();
					WriteProperty(DekretStronaWinien);
					WriteEndLine();
				}
				if (wor.ObrotyMa != 0) {
					WriteProperty("POZ");
					WriteProperty(wor.Konto.Symbol);
					WriteProperty(wor.ObrotyMa);
					WriteProperty(String.Format("Obroty ma za okres {0}", _prms.AccOkres));
					WriteProperty();
					WriteProperty(DekretStronaMa);
					WriteEndLine();
				}
			}
		}

		/// <summary>
		/// The sales flag is true for every trade type except the domestic purchase invoice, so
		/// HandlowyEszt is written as FS. For EU invoices only the sales type gives FWNZ. Any other
		/// type ends the export with an exception.
		/// </summary>
		void ExportToStream(DokEwidencji dok) {
			switch(dok.Typ)
			{
				case TypDokumentu.FakturaZakupuKrajowa:
				case TypDokumentu.FakturaSprzedazyKrajowa:
				case TypDokumentu.HandlowyEszt:
					ExportToStreamImpl((HandlowyEwidencja)dok, dok.Typ != TypDokumentu.FakturaZakupuKrajowa);
					break;
				case TypDokumentu.DokumentMagazynowy:
					ExportToStreamImpl((MagazynEwidencja)dok);
					break;
				case TypDokumentu.PolecenieKsiegowania:
					ExportToStreamImpl((PKEwidencja)dok);
					break;
				case TypDokumentu.ListaPlac:
					ExportToStreamImpl((ListaPlacEwidencja)dok);
					break;
				case TypDokumentu.Raport:
				case TypDokumentu.ESP:
					ExportToStreamImpl((RaportESPEwidencja)dok);
					break;
				case TypDokumentu.FakturaSprzedazyUE:
				case TypDokumentu.FakturaZakupuUE:
					ExportToStreamImpl((FWUEEwidencja)dok, dok.Typ == TypDokumentu.FakturaSprzedazyUE);
					break;
				default:
					throw GetException("Nieoczekiwany typ dokumentu ewidencji: {0}.", dok.Typ);
			}
		}

		void ExportToStreamImpl(FWUEEwidencja fwue, bool nalezny) {
			WriteSepLine();
			// Odddział
			ExportOddzial(fwue);
			// Podmiot
			ExportToStreamImpl(fwue.Podmiot);
			// Faktura
			WriteProperty(nalezny ? "FWNZ" : "FWNC");
			WriteProperty(fwue.Definicja.Symbol);
			WriteProperty(fwue.DataDokumentu);
			WriteProperty(fwue.NumerDokumentu);
			WriteProperty(fwue.Podmiot.Kod);
			WriteProperty(fwue.Wartosc.Value);
			WriteProperty(fwue.DataWplywu);
			WriteProperty(fwue.DataOperacji);
			WriteProperty(fwue.Opis);
			// When the VAT header or its obligation definition is missing, two empty fields keep
			// the later columns in their places.
			if (fwue.NagEwidencjiVAT != null && fwue.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku != null) {
				WriteProperty(fwue.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku.Kod);
				WriteProperty(fwue.NagEwidencjiVAT.DataPowstania);
			} else {
				WriteProperty();
				WriteProperty();
			}
			WriteProperty(fwue.Podmiot.Typ);
			WriteEndLine();
			// Formuła
			ExportFeatures(fwue);
			// Elementy vat
			if (fwue.NagEwidencjiVAT != null) {
				foreach(ElemEwidencjiVAT vat in fwue.NagEwidencjiVAT.Elementy.Cast<ElemEwidencjiVAT>())
					ExportToStreamImpl(vat);
			}
			// Platnosci, Formuła, OpisAnaliyczny, Dekrety
			ExportShared(fwue, false);
		}

		/// <summary>
		/// Reports carry no subject of their own. Each payment line instead writes its own subject
		/// before itself.
		/// </summary>
		void ExportToStreamImpl(RaportESPEwidencja raport) {
			WriteSepLine();
			// Odddział
			ExportOddzial(raport);
			// ESP
			WriteProperty("ESP");
			WriteProperty(raport.EwidencjaSP.Symbol);
			WriteEndLine();
			// Kasa B
			WriteProperty("RKB");
			WriteProperty(raport.Definicja.Symbol);
			WriteProperty(raport.DataDokumentu);
			WriteProperty(raport.NumerDokumentu);
			WriteProperty(raport.Opis);
			WriteEndLine();
			// Formuła
			ExportFeatures(raport);
			// Zapłaty
			foreach (Zaplata zap in raport.Zaplaty)
				ExportToStreamImpl(zap);
		}

		void ExportToStreamImpl(Zaplata zap) {
			System.Diagnostics.Debug.Assert(atBeginning);
			// Podmiot
			ExportToStreamImpl(zap.Podmiot);
			// Zapłata
			WriteProperty(zap is Wplata ? "WPL" : "WYP");
			WriteProperty(zap.NumerDokumentu);
			WriteProperty(zap.DataDokumentu);
			WriteProperty(zap.Zwrot ? 1 : 0);
			// Writes 1 only for a settled payment that is not booked collectively.
			WriteProperty(zap.Rozliczana && !zap.KsiegujZbiorczo ? 1 : 0);
			WriteProperty(zap.Podmiot != null ? zap.Podmiot.Kod : String.Empty);
			WriteProperty(zap.SposobZaplaty.Nazwa);
			WriteProperty(zap.Kwota.Value);
			WriteProperty(zap.Kwota.Symbol);	// W orginalnej walucie, symbol KwotaText
			// The report amount is written only for a positive amount whose report currency
			// differs from the register currency. In every other case two empty fields keep the
			// columns aligned.
			if (zap.Kwota > Currency.Zero && zap.KwotaRaportu.Symbol != zap.EwidencjaSP.SymbolWaluty) {
				WriteProperty(zap.KwotaRaportu.Value);
				WriteProperty(zap.KwotaRaportu.Symbol);
			} else {
				WriteProperty();
				WriteProperty();
			}
			// The book amount is written only for registers kept in a currency other than PLN.
			if (zap.EwidencjaSP.SymbolWaluty != "PLN") 
				WriteProperty(zap.KwotaKsiegi.Value);
			else 
				WriteProperty();

			WriteProperty(zap.NumeryDokumentow);
			WriteProperty(zap.Opis);
			// Without a subject the subject-type field is left out completely, so such a line has
			// one field fewer than usual.
			if (zap.Podmiot != null) {
				WriteProperty(zap.Podmiot.Typ);
			}
			WriteEndLine();
			// Formuła
			ExportFeatures(zap);
			// OpisAnalityczny
			ExportOa(zap.OpisAnalityczny, true);
		}


		void ExportToStreamImpl(PKEwidencja pk) {
			WriteSepLine();
			// Odddział
			ExportOddzial(pk);
			if (pk.Podmiot != null) {
				// Podmiot
				ExportToStreamImpl(pk.Podmiot);
			}
			// Payer subjects are written ahead of the PK header. Subjects already written in this
			// export are skipped by the duplicate check in the subject overload.
			if (_prms.AuxPayments) {
				foreach (var pl in pk.Platnosci) {
					ExportToStreamImpl(pl.Podmiot);
				}
			}
			// Ewidencja
			WriteProperty("PK");
			WriteProperty(pk.Definicja.Symbol);
			WriteProperty(pk.DataDokumentu);
			WriteProperty(pk.NumerDokumentu);
			WriteProperty(pk.Wartosc.Value);
			WriteProperty(pk.DataWplywu);
			if (pk.Podmiot != null) {
				WriteProperty(pk.Podmiot.Kod);
				WriteProperty(pk.Podmiot.Typ);
			} else {
				WriteProperty();
				WriteProperty();
			}
			WriteProperty(pk.Opis);
			WriteProperty(pk.NumerDodatkowy);
			WriteProperty(pk.Wartosc.Symbol);
			WriteEndLine();
			// Formuła
			ExportFeatures(pk);
			// Platnosci, Formuła, OpisAnaliyczny, Dekrety
			ExportShared(pk, true);
		}

		void ExportToStreamImpl(ListaPlacEwidencja lpe) {
			WriteSepLine();
			// Odddział
			ExportOddzial(lpe);
			// Podmiot
			ExportToStreamImpl(lpe.Podmiot);
			if (_prms.AuxPayments) {
				foreach (var pl in lpe.Platnosci) {
					ExportToStreamImpl(pl.Podmiot);
				}
			}
			// Ewidencja
			WriteProperty("LPE");
			WriteProperty(lpe.Definicja.Symbol);
			WriteProperty(lpe.DataDokumentu);
			WriteProperty(lpe.NumerDokumentu);
			WriteProperty(lpe.Wartosc.Value);
			WriteProperty(lpe.DataWplywu);
			if (lpe.Podmiot != null) {
				WriteProperty(lpe.Podmiot.Kod);
				WriteProperty(lpe.Podmiot.Typ);
			} else {
				WriteProperty();
				WriteProperty();
			}
			WriteProperty(lpe.Opis);
			WriteEndLine();
			// Formuła
			ExportFeatures(lpe);
			// Platnosci, Formuła, OpisAnaliyczny, Dekrety
			ExportShared(lpe, lpe.Platnosci);
		}

		/// <summary>
		/// true passes the document's own payments, and false passes null, which suppresses the PLA
		/// lines. The EU invoice uses false, so it writes no payment lines.
		/// </summary>
		void ExportShared(DokEwidencji ewidencja, bool fPlatnosci) {
			ExportShared(ewidencja, fPlatnosci ? ewidencja.Platnosci : null);
		}

		/// <summary>
		/// Writes lines in a fixed order: payments, then the document's own analytical lines, then
		/// postings when AuxDekrety is set. Each posting (Dekret) can add several POZ lines, one
		/// per entry.
		/// </summary>
		void ExportShared(DokEwidencji ewidencja, System.Collections.IEnumerable enumPlatnosci) {
			// Platnosci
			if (_prms.AuxPayments && enumPlatnosci != null) {
				foreach (Platnosc pl in enumPlatnosci)
					ExportToStreamImpl(pl);
			}
			ExportOa(ewidencja.OpisAnalityczny, false);
			// Dekrety
			if (_prms.AuxDekrety) {
				foreach (Dekret dek in ewidencja.Dekrety) {
					foreach(ZapisKsiegowy zap in dek.Zapisy)
						ExportToStreamImpl(zap);
				}
			}
		}

		void ExportToStreamImpl(ZapisKsiegowy zap) {
			System.Diagnostics.Debug.Assert(atBeginning);
			WriteProperty("POZ");
			WriteProperty(zap.Konto.ToString());
			WriteProperty(zap.KwotaZapisu.Value);	// W orginalnej walucie, symbol KwotaText
			WriteProperty(zap.Opis);
			WriteProperty();
			// Every side other than Winien is written as MA.
			WriteProperty(zap.Strona == StronaKsiegowania.Winien ? DekretStronaWinien : DekretStronaMa);
			WriteEndLine();
			// Formuła
			ExportFeatures(zap);
		}

		void ExportToStreamImpl(MagazynEwidencja mag) {
			WriteSepLine();
			// Odddział
			ExportOddzial(mag);
			// Podmiot
			ExportToStreamImpl(mag.Podmiot);
			if (_prms.AuxPayments) {
				foreach (var pl in mag.Platnosci) {
					ExportToStreamImpl(pl.Podmiot);
				}
			}
			// Ewidencja magazynowa
			WriteProperty("DM");
			WriteProperty(mag.Definicja.Symbol);
			WriteProperty(mag.DataDokumentu);
			WriteProperty(mag.NumerDokumentu);
			WriteProperty(mag.Wartosc.Value);
			// The description stays in the middle column in both branches. Only the subject code
			// and subject type are left empty when there is no subject.
			if (mag.Podmiot != null) {
				WriteProperty(mag.Podmiot.Kod);
				WriteProperty(mag.Opis);
				WriteProperty(mag.Podmiot.Typ);
			} else {
				WriteProperty();
				WriteProperty(mag.Opis);
				WriteProperty();
			}
			WriteEndLine();
			// Formuła
			ExportFeatures(mag);
			// Platnosci, Formuła, OpisAnaliyczny, Dekrety
			ExportShared(mag, true);
		}

		void ExportToStreamImpl(HandlowyEwidencja handlowy, bool sprzedaz) {
			WriteSepLine();
			// Odddział
			ExportOddzial(handlowy);
			// Podmiot
			ExportToStreamImpl(handlowy.Podmiot);
			if (_prms.AuxPayments) {
				foreach (var pl in handlowy.Platnosci) {
					ExportToStreamImpl(pl.Podmiot);
				}
			}
			// Faktura
			WriteProperty(sprzedaz ? "FS" : "FZ");
			WriteProperty(handlowy.Definicja.Symbol);
			WriteProperty(handlowy.DataDokumentu);
			WriteProperty(handlowy.NumerDokumentu);
			WriteProperty(handlowy.Podmiot.Kod);
			WriteProperty(handlowy.NrDokumentuK);
			WriteProperty(handlowy.Wartosc.Value);
			WriteProperty(handlowy.DataWplywu);
			WriteProperty(handlowy.DataOperacji);
			WriteProperty(handlowy.Opis);
			if (handlowy.NagEwidencjiVAT != null && handlowy.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku != null) {
				WriteProperty(handlowy.NagEwidencjiVAT.DefinicjaPowstaniaObowiazku.Kod);
				WriteProperty(handlowy.NagEwidencjiVAT.DataPowstania);
			} else {
				WriteProperty();
				WriteProperty();
			}
			WriteProperty(handlowy.Podmiot.Typ);
			WriteEndLine();
			// Formuła
			ExportFeatures(handlowy);
			// Elementy vat
			if (handlowy.NagEwidencjiVAT != null) {
				foreach(ElemEwidencjiVAT vat in handlowy.NagEwidencjiVAT.Elementy.Cast<ElemEwidencjiVAT>())
					ExportToStreamImpl(vat);
			}
			// Platnosci, Formuła, OpisAnaliyczny, Dekrety
			ExportShared(handlowy, true);
		}

		/// <summary>
		/// auxiliaryRec marks analytical lines that belong to a VAT element, payment or cash
		/// payment. Those lines need both AuxOa and AuxOaOther, and their last field is 1. The
		/// document's own lines need only AuxOa and end with 0.
		/// </summary>
		void ExportOa(SubTable oaTable, bool auxiliaryRec) {
			System.Diagnostics.Debug.Assert(atBeginning);
			if (!_prms.AuxOa || (auxiliaryRec && !_prms.AuxOaOther))
				return;
			foreach (ElemOpisuAnalitycznego oa in oaTable) {
				// The document's analytical table also holds entries that come from VAT elements,
				// payments and cash payments. Those entries are written under their own records,
				// so skipping them here stops them from being written twice.
				if (!auxiliaryRec) {
					// Filtr niezbędny z powodu niedoskonałości interfejsu obiektu dokumentu.
					if( oa.Zrodlo is ElemEwidencjiVAT 
						|| oa.Zrodlo is Platnosc
						|| oa.Zrodlo is Zaplata)
						continue;
				}
				WriteProperty("POZ");
				WriteProperty(oa.Symbol);
				WriteProperty(oa.Kwota.Value);
				WriteProperty(oa.Opis);
				WriteProperty();
				WriteProperty(oa.Wymiar);
				if (oa.PozycjaBudzProj != null) {
					WriteProperty(oa.PozycjaBudzProj.Symbol);
					WriteProperty(oa.PozycjaBudzProj.SymbolPozycji);
				} else {
					WriteProperty();
					WriteProperty();
				}
				WriteProperty(auxiliaryRec ? 1 : 0);
				WriteEndLine();
				// Formuła
				ExportFeatures(oa);
			}
		}

		void ExportToStreamImpl(Platnosc platnosc) {
			System.Diagnostics.Debug.Assert(atBeginning);
			WriteProperty("PLA");
			WriteProperty(platnosc.Podmiot.Kod);
			WriteProperty(platnosc.SposobZaplaty.Nazwa);
			WriteProperty(platnosc.Termin);
			// For a payment in the system currency this writes the amount, then 0, then an empty
			// symbol. Otherwise it writes the book amount, the original amount and the currency
			// symbol.
			if (platnosc.Kwota.IsSystemSymbol()) {
				WriteProperty(platnosc.Kwota.Value);
				WriteProperty(0);
				WriteProperty();
			} else {
				WriteProperty(platnosc.KwotaKsiegi.Value);
				WriteProperty(platnosc.Kwota.Value);
				WriteProperty(platnosc.Kwota.Symbol);
			}
			WriteProperty((int)platnosc.Kierunek);
			WriteProperty(platnosc.Podmiot.Typ);
			WriteProperty( platnosc.EwidencjaSP != null ? platnosc.EwidencjaSP.Symbol : String.Empty );
			WriteEndLine();
			// Formuła
			ExportFeatures(platnosc);
			// OpisAnalityczny
			ExportOa(platnosc.OpisAnalityczny, true);
		}

		void ExportToStreamImpl(ElemEwidencjiVAT vat) {
			System.Diagnostics.Debug.Assert(atBeginning);
			WriteProperty("VAT");
			// The rate percent is multiplied by 100 before it is written.
			WriteProperty(100 * vat.Stawka.Procent);
			WriteProperty((int)vat.Stawka.Status);
			WriteProperty(vat.Netto.Value);
			WriteProperty(vat.VAT.Value);
			WriteProperty(vat.Brutto.Value);
			WriteProperty((int)vat.Rodzaj);		// Surowe wartości enuma
			WriteProperty((int)vat.Odliczenia);	// Surowe wartości enuma
			// A missing obligation definition passes null, which EscapeString turns into an empty
			// quoted field "".
			WriteProperty(vat.DefinicjaPowstaniaObowiazku != null ? vat.DefinicjaPowstaniaObowiazku.Kod : null);
			WriteProperty(vat.DataPowstania);
			WriteProperty((int)vat.DzialalnoscGosp);
			WriteEndLine();
			// Formuła
			ExportFeatures(vat);
			// OpisAnalityczny
			ExportOa(vat.OpisAnalityczny, true);
		}

		void ExportToStreamImpl(IPodmiot podmiot) {
			System.Diagnostics.Debug.Assert(atBeginning);
			// A null subject writes nothing. This lets callers pass optional subjects without
			// checking them first.
			if (podmiot == null)
				return;
			if (podmiot.Typ == TypPodmiotu.Pracownik) {
				// Employee codes and contractor codes are kept in separate sets. The same code can
				// therefore produce both a PRAC line and a KON line, but each one only once per
				// export.
				if (_podmiotyPrc.Contains(podmiot.Kod)) return;
				_podmiotyPrc.Add(podmiot.Kod);
				WriteProperty("PRAC");
				WriteProperty(podmiot.Kod);
				WriteProperty(((INipHost)podmiot).NIP);
				WriteProperty(((Pracownik)podmiot).Last.PESEL);
				WriteProperty(podmiot.NazwaFormatowana);
				WriteEndLine();
			} else {
				if (_podmiotyKon.Contains(podmiot.Kod)) return;
				_podmiotyKon.Add(podmiot.Kod);
				WriteProperty("KON");
				WriteProperty(podmiot.Kod);
				// The NIP is written for ordinary subjects, or for every subject when AuxFinalNip
				// is set. Otherwise the field is an empty quoted string.
				WriteProperty(_prms.AuxFinalNip || podmiot.StatusPodmiotu == StatusPodmiotu.Zwykły ? ((INipHost)podmiot).NIP : String.Empty);
				WriteProperty(podmiot.NazwaFormatowana);
				switch (podmiot.RodzajPodmiotu) {
					case RodzajPodmiotu.OsobaFizyczna:
					case RodzajPodmiotu.OsobaPrawna:
						WriteProperty(2);
						break;
					case RodzajPodmiotu.Kontrahenci:
					case RodzajPodmiotu.Inne:
						WriteProperty(1);
						break;
					default:
						WriteProperty(0); // nieznane (jawne 0)
						break;
				}
				switch (podmiot.StatusPodmiotu) {
					case StatusPodmiotu.Finalny:
						WriteProperty(1);
						break;
					default:
						WriteProperty(0);
						break;
				}
				// The address fields are written only when AuxAddresses is set, so the length of a
				// KON line depends on that option.
				if (_prms.AuxAddresses) {
					WriteProperty(GetAdresUlica(podmiot.Adres));
					WriteProperty(podmiot.Adres.KodPocztowyS);
					WriteProperty(podmiot.Adres.Miejscowosc);
					WriteProperty(podmiot.Adres.Kraj);
				}
				WriteEndLine();
				// Formuła
				ExportFeatures(podmiot);
			}
		}

		#region Pomocnicze

		/// <summary>
		/// Walks the feature definitions by index, skipping empty features unless AuxFeaturesAll is
		/// set. It also skips Sum and Count features, and Kontrahent-typed features that point to a
		/// table other than Kontrahenci. A kept Kontrahent feature is written by its code, and any
		/// other feature by ToString.
		/// </summary>
		void ExportFeatures(IRow row) {
			System.Diagnostics.Debug.Assert(atBeginning);
			if (_prms.AuxFeatures) {
				for (int i = 0; i < row.Features.Definitions.Count; ++i) {
					if (!_prms.AuxFeaturesAll && !row.Features.Exists(i))
						continue;
					FeatureDefinition fd = row.Features.Definitions[i];
					if (fd.Algorithm == FeatureAlgorithm.Sum
						|| fd.Algorithm == FeatureAlgorithm.Count
						|| (fd.TypeNumber == FeatureTypeNumber.Kontrahent && fd.ReferenceTable.TableName != "Kontrahenci"))
						continue;
					WriteProperty("CCH");
					WriteProperty(fd.Name);
					if (fd.TypeNumber == FeatureTypeNumber.Kontrahent)
						WriteProperty(row.Features[i] != null ? ((Kontrahent)row.Features[i]).Kod : String.Empty);
					else
						WriteProperty(row.Features[i] != null ? row.Features[i].ToString() : String.Empty);
					WriteEndLine();
				}
			}
		}

		/// <summary>
		/// An ODD line is written only when the branch symbol differs from the previous document's.
		/// lastOddzial starts empty, so documents without a branch at the start of the export write
		/// no ODD line.
		/// </summary>
		void ExportOddzial(DokEwidencji ewid) {
			System.Diagnostics.Debug.Assert(atBeginning);
			string sym = ewid.Oddzial != null ? ewid.Oddzial.Symbol : String.Empty;
			if (lastOddzial != sym) {
				lastOddzial = sym;
				WriteProperty("ODD");
				WriteProperty(sym);
				WriteEndLine();
			}
		}

		/// <summary>
		/// Example: street "Polna", house "3", flat "12" gives "Polna 3/12". An empty house number
		/// leaves out the space, and an empty flat number leaves out the slash.
		/// </summary>
		static string GetAdresUlica(Adres adres) {
			return 
					adres.Ulica + (adres.NrDomu != String.Empty ? " " + adres.NrDomu : String.Empty) 
					+ (adres.NrLokalu != String.Empty ? "/" + adres.NrLokalu : String.Empty);
		}

		#endregion

		#region Metody zapisu do strumienia

		void WriteProperty(decimal decValue) {
			// The invariant culture keeps the decimal point, so 1234.5m is written as 1234.5
			// whatever the machine's locale is.
			WriteCoreProperty(decValue.ToString(CultureInfo.InvariantCulture));
		}
		
		void WriteProperty(int intValue) {
			WriteCoreProperty(intValue.ToString());
		}

		/// <summary>
		/// Writes 5 for an employee and 1 for every other subject type.
		/// </summary>
		void WriteProperty(TypPodmiotu typPodmiotu) {
			WriteProperty(typPodmiotu == TypPodmiotu.Pracownik ? 5 : 1);	// 5-pracownik, 1-kontrahent
		}

		void WriteProperty(Date dateValue) {
			// A null date is written as an empty quoted string, not as an empty field.
			WriteCoreProperty(dateValue.IsNull ? "\"\"" : dateValue.ToString("yyyy-MM-dd"));
		}

		void WriteProperty(string strValue) {
			// Null becomes "". Backslashes and line breaks are escaped so that every record stays
			// on one physical line.
			WriteCoreProperty("\"" + EscapeString(strValue) + "\"");
		}

		void WriteProperty() {
			WriteCoreProperty(String.Empty);
		}

		static string EscapeString(string s) {
			return s == null ? String.Empty : s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		/// <summary>
		/// Adds a separator before every field except the first on a line. For example, "POZ", 5m
		/// and an empty field give "POZ";5; on the line.
		/// </summary>
		void WriteCoreProperty(string str) {
			if (atBeginning) {
				atBeginning = false;
				_stream.Write(str);
			} else {
				_stream.Write(';');
				_stream.Write(str);
			}
		}

		/// <summary>
		/// Ends the line and resets the flag so that the next field starts without a separator. The
		/// assert requires at least one field on the line.
		/// </summary>
		void WriteEndLine() {
			System.Diagnostics.Debug.Assert(!atBeginning);
			_stream.WriteLine();
			atBeginning = true;
		}

		/// <summary>
		/// Writes an empty line between document blocks. The assert requires that the previous
		/// record has already been ended.
		/// </summary>
		void WriteSepLine() {
			System.Diagnostics.Debug.Assert(atBeginning);
			_stream.WriteLine();
			atBeginning = true;
		}

		#endregion

		#endregion

		/// <summary>
		/// Counts every written block, including the turnover block and re-exported documents.
		/// </summary>
		int exportedDocs;
		int reexportedDocs;

		readonly ExportParams _prms;
		readonly TextWriter _stream;
		/// <summary>
		/// True whenever the writer is at the start of a line. The record writers assert this on
		/// entry, so no record can start in the middle of another line.
		/// </summary>
		bool atBeginning = true;
		string lastOddzial = String.Empty;
		readonly StringCollection _podmiotyPrc = new StringCollection();
		readonly StringCollection _podmiotyKon = new StringCollection();
	}
}
