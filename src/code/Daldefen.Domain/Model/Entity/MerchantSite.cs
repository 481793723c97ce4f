using System;

namespace Daldefen.Domain.Model.Entity
{
    /// <summary>
    /// Id and MerchantId are issued by Daldefen. Key and Secret are the pair PosApiSignature signs.
    /// </summary>
    public class MerchantSite
    {
        /// <summary>
        /// Site Id (Provided by Daldefen)
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Merchant Id (Provided by Daldefen)
        /// </summary>
        public long MerchantId { get; set; }

        /// <summary>
        /// POS Key
        /// </summary>
        public Guid Key { get; set; }

        /// <summary>
        /// POS Secret
        /// </summary>
        public Guid Secret { get; set; }
    }
}
