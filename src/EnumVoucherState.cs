/*
 * Pay and refund voucher states; a final 1 marks unsent.
 */
namespace Resto.Front.Api.SellaRel
{
    public enum EnumVoucherState : int
    {
        PaySent = 1000,
        PayUnsent = 1001,
        RefundSent = 2000,
        RefundUnsent = 2001
    }
}
