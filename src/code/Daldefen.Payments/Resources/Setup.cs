using System;
using System.Configuration;

namespace Daldefen.Payments
{
    /// <summary>
    /// Merchant site as set in the appSettings of the application's config file
    /// (a key left out gives 0 or Guid.Empty)
    /// </summary>
    public static class Setup
    {
        /// <summary>
        /// A malformed value falls back like a missing one: MerchantId "12a" gives 0, and PosKey
        /// "abc" gives Guid.Empty.
        /// </summary>
        public static long MerchantId => long.TryParse(ConfigurationManager.AppSettings["MerchantId"], out var merchantId) ? merchantId : 0;

        public static long SiteId => long.TryParse(ConfigurationManager.AppSettings["SiteId"], out var siteId) ? siteId : 0;

        public static Guid PosKey => Guid.TryParse(ConfigurationManager.AppSettings["PosKey"], out var posKey) ? posKey : Guid.Empty;

        public static Guid PosSecret => Guid.TryParse(ConfigurationManager.AppSettings["PosSecret"], out var posSecret) ? posSecret : Guid.Empty;
    }
}
