namespace Daldefen.Common.Enums
{
    /// <summary>
    /// Status of a POS API response (StatusId)
    /// </summary>
    public enum ResponseStatus
    {
        /// <summary>
        /// The tests expect LimitReached to raise PosApiAuthException and Error a plain Exception.
        /// </summary>
        Success, Error, LimitReached
    }
}
