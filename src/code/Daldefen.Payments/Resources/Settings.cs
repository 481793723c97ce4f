namespace Daldefen.Payments
{
    internal static class Settings
    {
        internal static string ApiBaseUrl = "https://posapi.example/pointofsale/api/v2";
    }
}
