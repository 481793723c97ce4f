/*
 * Holds the API base address, read from app settings with a built-in fallback.
 */
namespace Daldefen.Payments
{
    internal static class Settings
    {
        internal static string ApiBaseUrl = System.Configuration.ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://posapi.example/pointofsale/api/v2";
    }
}
