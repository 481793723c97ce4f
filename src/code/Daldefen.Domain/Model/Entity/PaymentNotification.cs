namespace Daldefen.Domain.Model.Entity
{
    /// <summary>
    /// Carries only the id. The payment itself has to be fetched.
    /// </summary>
    public class PaymentNotification
    {
        /// <summary>
        /// Id of the payment waiting for confirmation
        /// </summary>
        public long PaymentId { get; set; }
    }
}
