namespace Daldefen.Common.Enums
{
    /// <summary>
    /// Detailed reason of a Daldefen error
    /// </summary>
    public enum DaldefenDetailedErrorReasonType
    {
        /// <summary>
        /// The only member, so it is also the default value, 0.
        /// </summary>
        ApiAuthLimitExceeded
    }
}
