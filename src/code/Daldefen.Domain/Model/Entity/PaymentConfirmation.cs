using Daldefen.Common.Enums;

namespace Daldefen.Domain.Model.Entity
{
    /// <summary>
    /// Status left unset means Success, the enum's first value (0).
    /// </summary>
    public class PaymentConfirmation
    {
        /// <summary>
        /// Payment Id
        /// </summary>
        public long PaymentId { get; set; }

        /// <summary>
        /// Confirmation Status
        /// </summary>
        public PaymentConfirmationStatus Status { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }
    }
}
