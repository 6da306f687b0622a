/*
 * Stand-in for the maker's licence server, which can't be had here: it refuses every key, always.
 */
namespace SOLNOTEC.License
{
    internal static class LicenseServer
    {
        /// <summary>
        /// Answers whether the key licenses the product under the given ID and bundle; the
        /// stand-in refuses every key.
        /// </summary>
        public static bool isLicensed(string product, string id, string bundle, string key)
        {
            return false;
        }
    }
}
