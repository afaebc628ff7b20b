/*
 * Card recharge states, serialized to JSON by member name instead of numeric value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace Resto.Front.Api.SellaRel
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumSaldoCard : int
    {
        RechargeDisabled = 0x30,
        RechargeEnabled = 0x31,
        RimozioneCard = 0x32
    }
}
