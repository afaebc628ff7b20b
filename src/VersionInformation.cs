/*
 * Exposes the plugin's version as one fixed string constant.
 */
namespace Resto.Front.Api.SellaRel
{
    public static class VersionInformation
    {
        public static string Version => "00.21.06.171";
    }
}
