using Daldefen.Common.Enums;

namespace Daldefen.Domain.Model.Entity
{
    /// <summary>
    /// Id is long: the tests use 3000000000, beyond the int range.
    /// </summary>
    public class Payment
    {
        /// <summary>
        /// Payment Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// POS Reference
        /// </summary>
        public string PosReference { get; set; }

        /// <summary>
        /// Merchant Order Id
        /// </summary>
        public string MerchantOrderId { get; set; }

        /// <summary>
        /// Receipt Status
        /// </summary>
        public ReceiptStatus ReceiptStatus { get; set; }
    }
}
