using System;

namespace Daldefen.Common
{
    /// <summary>
    /// Each check throws at once. Nothing is returned or corrected.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Argument Not Null
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="argumentName"></param>
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
                throw new ArgumentNullException(argumentName);
        }

        /// <summary>
        /// Argument Not Null Or Empty
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="argumentName"></param>
        public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
        {
            ArgumentNotNull(argument, argumentName);

            // The null check runs first, so Length is never read on null. Null gives
            // ArgumentNullException and "" gives ArgumentException.
            if (argument.Length == 0)
                throw new ArgumentException($"{argumentName} must not be empty.", argumentName);
        }

        /// <summary>
        /// Argument Not Zero
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="argumentName"></param>
        public static void ArgumentNotZero(long argument, string argumentName)
        {
            // Only 0 is rejected. Negative values such as -5 pass.
            if (argument == 0)
                throw new ArgumentOutOfRangeException(argumentName, argument, $"{argumentName} must not be zero.");
        }

        /// <summary>
        /// Argument Not Less Than Or Equal To Zero
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="argumentName"></param>
        public static void ArgumentNotLessThanOrEqualToZero(long argument, string argumentName)
        {
            // Zero and every negative value throw. 1 is the smallest accepted.
            if (argument <= 0)
                throw new ArgumentOutOfRangeException(argumentName, argument, $"{argumentName} must be greater than zero.");
        }

        /// <summary>
        /// Argument Not Guid Empty
        /// </summary>
        /// <param name="argument"></param>
        /// <param name="argumentName"></param>
        public static void ArgumentNotGuidEmpty(Guid argument, string argumentName)
        {
            if (argument == Guid.Empty)
                throw new ArgumentException($"{argumentName} must not be an empty Guid.", argumentName);
        }

        /// <summary>
        /// Instance Not Null
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="instanceName"></param>
        public static void InstanceNotNull(object instance, string instanceName)
        {
            // Reports a missing object or state rather than a bad argument, hence
            // InvalidOperationException.
            if (instance == null)
                throw new InvalidOperationException($"{instanceName} is null.");
        }
    }
}
