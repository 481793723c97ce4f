/*
 * Carries the two reasons of a failed POS API authentication as enum values, next to a message
 * built from both, so callers can branch on the reason without parsing text.
 */
using System;
using Daldefen.Common.Enums;

namespace Daldefen.Domain.Exceptions
{
    public class PosApiAuthException : Exception
    {
        /// <summary>
        /// Error Reason
        /// </summary>
        public DaldefenErrorReasonType ErrorReason { get; }

        /// <summary>
        /// Detailed Error Reason
        /// </summary>
        public DaldefenDetailedErrorReasonType DetailedErrorReason { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="errorReason"></param>
        /// <param name="detailedErrorReason"></param>
        public PosApiAuthException(DaldefenErrorReasonType errorReason, DaldefenDetailedErrorReasonType detailedErrorReason)
            : base($"POS API authentication failed: {errorReason} ({detailedErrorReason}).")
        {
            // Read-only and set only here, so these always match the reasons formatted into
            // Message by the base constructor.
            ErrorReason = errorReason;
            DetailedErrorReason = detailedErrorReason;
        }
    }
}
