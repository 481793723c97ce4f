namespace Daldefen.Common.Enums
{
    /// <summary>
    /// Reason of a Daldefen error
    /// </summary>
    public enum DaldefenErrorReasonType
    {
        /// <summary>
        /// The only member, so it is also the default value, 0.
        /// </summary>
        ApiAuthLimitExceeded
    }
}
