using System;

namespace RenvelioCollectRawConsole
{
    // Zoho's own application error, as opposed to a network failure talking to it.
    public sealed class ZohoServerException : Exception
    {
        /// <summary>
        /// Carries Zoho's message with the underlying cause kept as the inner exception.
        /// </summary>
        public ZohoServerException(string message, Exception inner) : base(message, inner) { }
    }
}
