/*
 * Payment status contract exposing a readable and writable data length.
 */
namespace Resto.Front.Api.SellaRel
{
    public interface IStatusPPPayment
    {
        int DataLength { get; set; }
    }
}
