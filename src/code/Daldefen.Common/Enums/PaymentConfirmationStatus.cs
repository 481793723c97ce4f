namespace Daldefen.Common.Enums
{
    /// <summary>
    /// Status a POS sends back when it confirms a payment
    /// </summary>
    public enum PaymentConfirmationStatus
    {
        /// <summary>
        /// Success is 0, so it is what an unset Status holds.
        /// </summary>
        Success, Failure
    }
}
