using System.Globalization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SellaRel.Resources;

namespace Resto.Front.Api.SellaRel
{
	public static class Extensions
	{
		/// <summary>
		/// Submits the edit session with the plug-in's credentials and returns what the front
		/// created.
		/// </summary>
		public static IEditSessionResult SubmitChanges(this IOperationService operationService, IEditSession editSession) {
			return operationService.SubmitChanges(GetCredentials(operationService), editSession);
		}

		/// <summary>
		/// The credentials of the front's plug-in user; without them no change can be submitted.
		/// </summary>
		public static ICredentials GetCredentials(IOperationService operationService) {
			return operationService.GetCredentials() ?? throw new PaymentActionFailedException(Language.CannotAuthenticateCheckPinForPluginUser);
		}

		public static int ToInt(this string value) {
			return int.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// ASCII digits of cents to a decimal: "000000000450" is 4.50.
		/// </summary>
		public static decimal ToCurrency(this string value) {
			return long.Parse(value, CultureInfo.InvariantCulture) / 100m;
		}

		/// <summary>
		/// Masks all but the last four characters.
		/// </summary>
		public static string HideCardNumber(this string value) {
			return value.Length <= 4 ? value : new string('*', value.Length - 4) + value.Substring(value.Length - 4);
		}
	}
}
