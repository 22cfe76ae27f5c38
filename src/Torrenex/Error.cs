namespace Torrenex {
    public class Error {
        public string Domain;
        /// <summary>
        /// One of ErrorCode's values, or the HTTP status of a reply such as 404.
        /// </summary>
        public int Code;
        /// <summary>
        /// The WebExceptionStatus the error came from.
        /// </summary>
        public int NativeCode;
        public string Description;
    }

    public static class ErrorDomain {
        public const string Http = "Http";
    }

    /// <summary>
    /// The URL-loading error codes of Apple's Foundation; being negative they never clash with an
    /// HTTP status.
    /// </summary>
    public static class ErrorCode {
        public const int HttpOtherError = -1;
        public const int HttpBadUrl = -1000;
        public const int HttpTimeout = -1001;
        public const int HttpUnsupportURL = -1002;
        public const int HttpCannotFindHost = -1003;
        public const int HttpCannotConnectToHost = -1004;
        public const int HttpNetworkConnectionLost = -1005;
        public const int HttpDNSLookupFailed = -1006;
        public const int HttpCannotParseResponse = -1017;
        public const int HttpSecureConnectionFailed = -1200;
        public const int HttpServerCertificateUntrusted = -1202;
    }
}
