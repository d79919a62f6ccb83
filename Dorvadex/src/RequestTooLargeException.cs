/*
 * Declares two exception types that carry nothing beyond an optional message.
 */
using System;

namespace Dorvadex {
    internal sealed class RequestTooLargeException : Exception {
        public RequestTooLargeException() { }
    }
    internal sealed class GuiyiLicenseException : Exception {
        public GuiyiLicenseException(string message) : base(message) { }
    }
}
