namespace Daldefen.Common.Enums
{
    /// <summary>
    /// Receipt status of a payment
    /// </summary>
    public enum ReceiptStatus
    {
        /// <summary>
        /// Success is 0, so it is what an unset ReceiptStatus holds.
        /// </summary>
        Success, Failure
    }
}
