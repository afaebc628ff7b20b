using Resto.Front.Api.SellaRel.Resources;

namespace Resto.Front.Api.SellaRel
{
	/// <summary>
	/// The terminal's result code (Result) and its host's (ResultGT) share one numbering.
	/// </summary>
	public static class HelpersToResultCodes
	{
		public static string GetDescriptionByResult(int code) {
			switch (code) {
				case 0: return Language.ComandoEseguitoCorrettamente;
				case 1: return Language.TransazioneApprovata;
				case 2: return Language.TransazioneRifiutata;
				case 3: return Language.ComandoInterrottoConLaPressioneDiAnnullo;
				case 4: return Language.ComandoNonPermessoNelloStatoDelTerminale;
				case 5: return Language.ComandoNonPrevisto;
				case 6: return Language.NonSignificativo;
				case 7: return Language.IssuerNonRaggiungibile;
				case 8: return Language.ProblemiDiComunicazioneConIlGTInTxORx;
				case 9: return Language.ProblemiDiConnessioneAlGT;
				default: return Language.UnknownErrorCode;
			}
		}

		/// <summary>
		/// True where the terminal executed the command (0) and its host approved it (1) or had
		/// no part in it (6).
		/// </summary>
		public static bool IsSuccess(StatusPPResultAnswerCode answer) {
			return answer.Result == 0 && (answer.ResultGT == 1 || answer.ResultGT == 6);
		}

		/// <summary>
		/// The issuer as printed: its code without the record's padding.
		/// </summary>
		public static string GetDescriptionByEmitent(string emitentId) {
			return emitentId?.Trim();
		}
	}
}
