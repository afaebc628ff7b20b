/*
 * Payment system key and name constants, both the same string.
 */
namespace Resto.Front.Api.SellaRel
{
    public static class Name
    {
        public const string PaymentSystemKey = "CalnoZaPayment";
        public const string PaymentSystemName = "CalnoZaPayment";
    }
}
