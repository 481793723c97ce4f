using System.Collections.Generic;
using Daldefen.Common.Enums;

namespace Daldefen.Domain.Model
{
    /// <summary>
    /// Envelope of every POS API response
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BaseApiResponse<T>
    {
        /// <summary>
        /// Response Status
        /// </summary>
        public ResponseStatus StatusId { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        public List<T> Data { get; set; }
    }
}
