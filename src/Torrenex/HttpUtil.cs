/*
 * Builds HttpWebRequest objects from HttpRequest settings, maps WebException statuses to the Error
 * codes the tasks report, and parses URLs into scheme, host and port. GenHttpWebRequest uses the
 * request's final URL and GenCandidateHttpWebRequest its current candidate, while IsHostError
 * decides which failures a download retries on another host. HttpURL keeps its URL string in step
 * with its host fields whenever the host is replaced or IPV6Util returns another form of an IP
 * host.
 */
using System;
using System.IO;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text.RegularExpressions;

namespace Torrenex {
    public class HttpUtil {
        public HttpUtil() { }

        /// <summary>
        /// Every call creates a new Error holding the message and the raw WebExceptionStatus in
        /// NativeCode, then picks Code from the status, e.g. Timeout gives HttpTimeout and
        /// ProtocolError copies the HTTP status such as 404. For UnknownError no Code is assigned
        /// here.
        /// </summary>
        public static void GenHttpError(WebException e, out Error error) {
            WebExceptionStatus webStatus = e.Status;
            error = new Error();
            error.Description = e.Message;
            error.NativeCode = (int)e.Status;
            if (webStatus == WebExceptionStatus.NameResolutionFailure
                    || webStatus == WebExceptionStatus.ProxyNameResolutionFailure) {
                error.Code = ErrorCode.HttpDNSLookupFailed;
            } else if (webStatus == WebExceptionStatus.Timeout) {
                error.Code = ErrorCode.HttpTimeout;
            } else if (webStatus == WebExceptionStatus.SendFailure 
                    || webStatus == WebExceptionStatus.ReceiveFailure 
                    || webStatus == WebExceptionStatus.ConnectionClosed 
                    || webStatus == WebExceptionStatus.PipelineFailure 
                    || webStatus == WebExceptionStatus.ConnectFailure) {
                error.Code = ErrorCode.HttpNetworkConnectionLost;
            } else if (webStatus == WebExceptionStatus.ServerProtocolViolation) {
                error.Code = ErrorCode.HttpCannotParseResponse;
            } else if (webStatus == WebExceptionStatus.TrustFailure) {
                error.Code = ErrorCode.HttpServerCertificateUntrusted;
            } else if (webStatus == WebExceptionStatus.SecureChannelFailure) {
                error.Code = ErrorCode.HttpSecureConnectionFailed;
            } else if (webStatus == WebExceptionStatus.ProtocolError) {
                HttpWebResponse response = (HttpWebResponse)e.Response;
                error.Code = (int)response.StatusCode;
            } else if (webStatus != WebExceptionStatus.UnknownError) {
                error.Code = ErrorCode.HttpOtherError;
            }
        }

        public static HttpWebRequest GenHttpWebRequest(HttpRequest request, out Error error) {
            return GenWithHttpURL(request, request.GetFinalURL(), out error);
        }
        public static HttpWebRequest GenCandidateHttpWebRequest(HttpRequest request, out Error error) {
            return GenWithHttpURL(request, request.CurCandidateURL(), out error);
        }

        /// <summary>
        /// Timeout is in seconds on HttpRequest and in milliseconds here, so 20 becomes 20000. An
        /// unsupported scheme or malformed URL returns null with error set, and StartWithHttpURL
        /// checks error before using the request.
        /// </summary>
        protected static HttpWebRequest GenWithHttpURL(HttpRequest request, HttpURL url, out Error error) {
            HttpWebRequest webReq = null;
            error = null;
            try {
                webReq = (HttpWebRequest)HttpWebRequest.Create(url.Url);
                webReq.Timeout = request.Timeout * 1000;
                webReq.KeepAlive = true;
                string httpbody = request.HttpBody;

                // Any non-null body, even an empty one, turns a GET into a POST.
                if (httpbody != null && request.HttpMethod.Equals("GET")) {
                    webReq.Method = "POST";
                } else {
                    webReq.Method = request.HttpMethod;
                }
            } catch (NotSupportedException e) {
                error = new Error();
                error.Domain = ErrorDomain.Http;
                error.Description = e.Message;
                error.Code = ErrorCode.HttpUnsupportURL;
            } catch (UriFormatException e) {
                error = new Error();
                error.Description = e.Message;
                error.Domain = ErrorDomain.Http;
                error.Code = ErrorCode.HttpBadUrl;
            }

            return webReq;
        }
        
        /// <summary>
        /// Host failures are the cannot-find-host, DNS and cannot-connect codes plus the send,
        /// connect and timeout statuses kept in NativeCode; a null error is never one.
        /// </summary>
        public static bool IsHostError(Error error) {
            if (error == null) {
                return false;
            }
            if (error.Code == ErrorCode.HttpCannotFindHost
                    || error.Code == ErrorCode.HttpDNSLookupFailed
                    || error.Code == ErrorCode.HttpCannotConnectToHost
                    || error.NativeCode == (int)WebExceptionStatus.SendFailure
                    || error.NativeCode == (int)WebExceptionStatus.ConnectFailure
                    || error.NativeCode == (int)WebExceptionStatus.Timeout) {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Parse fills every field from a URL string; the setters change one field without touching the
    /// others.
    /// </summary>
    public class HttpURL
    {
        protected string m_url;
        protected string m_host;
        protected string m_hostWithPort;
        protected string m_port;
        protected bool m_isIP = false;
        protected bool m_isHttps = false;

        public HttpURL()
        {
        }

        public void Parse(string url)
        {
            m_url = url;

            string[] prex = {"https://", "http://"};
            int hostPos = -1;
            int i = 0;
            for (i=0; i<prex.Length; i++) {
                string p = prex[i];
                // Only the start counts, so a URL inside the query does not match.
                hostPos = m_url.StartsWith(p) ? 0 : -1;
                if (hostPos != -1) {
                    hostPos += p.Length;
                    break;
                }
            }

            if (i == 0) {
                m_isHttps = true;
            } else {
                m_isHttps = false;
            }

            if (hostPos == -1) {
                m_hostWithPort = string.Empty;
                m_host = string.Empty;
                m_port = string.Empty;
                return;
            }

            // The host part ends at the first "/" after the scheme, or at the end when the URL has
            // no path.
            int tagPos = m_url.IndexOf("/", hostPos);
            if (tagPos == -1) {
                tagPos = m_url.Length;
            }
            m_hostWithPort = m_url.Substring(hostPos, tagPos-hostPos);

            // The first colon after a bracketed IPv6 literal's "]" splits host and port.
            int portPos = m_hostWithPort.IndexOf(":", Math.Max(0, m_hostWithPort.IndexOf("]")));
            // For "[::1]:80" the search starts at "]" and yields "[::1]" and "80"; without
            // brackets IndexOf gives -1 and Math.Max starts the search at 0.
            if (portPos != -1) {
                m_host = m_hostWithPort.Substring(0, portPos);
                m_port = m_hostWithPort.Substring(portPos+1, m_hostWithPort.Length-portPos-1);
            } else {
                m_host = m_hostWithPort;
                m_port = string.Empty;
            }

            // Only IP hosts go through IPV6CheckAndReplace, which may rewrite the host and URL.
            m_isIP = IPV6Util.IsIP(m_host);    
            if (m_isIP) {
                IPV6CheckAndReplace();
            }
        }

        public string Url {
            get { return m_url;}
            set { m_url = value;}
        }
        public string Host {
            get {return m_host;}
            set { m_host = value;}
        }
        public string Port {
            get {return m_port;}
            set { m_port = value;}
        }
        public string HostWithPort {
            get { return m_hostWithPort; }
            set { m_hostWithPort = value; }
        }

        public bool IsIP{
            get {return m_isIP;}
            set {m_isIP = value;}
        }
        public bool IsHttps {
            get {return m_isHttps;}
            set {m_isHttps = value;}
        }

        public void ReplaceHostWithPort(string hostWithPort) {
            int portPos = hostWithPort.IndexOf(":", Math.Max(0, hostWithPort.IndexOf("]")));
            if (portPos != -1) {
                m_host = hostWithPort.Substring(0, portPos);
                m_port = hostWithPort.Substring(portPos+1, hostWithPort.Length-portPos-1);
            } else {
                m_host = hostWithPort;
                m_port = string.Empty;
            }

            m_isIP = IPV6Util.IsIP(m_host);    

            // The old value is kept because the regex must find it in the URL.
            string oldHostWithPort = m_hostWithPort;
            // An empty port leaves no trailing colon, e.g. "b.net" rather than "b.net:".
            if (!string.IsNullOrEmpty(m_port)) {
                m_hostWithPort = m_host + ":" + m_port;
            } else {
                m_hostWithPort = m_host;
            }
            // The host is the first occurrence after "//", so the scheme, path and query stay.
            m_url = new Regex("(?<=//)" + Regex.Escape(oldHostWithPort)).Replace(m_url, m_hostWithPort, 1);

            if (m_isIP) {
                IPV6CheckAndReplace();
            }
        }

        /// <summary>
        /// HostWithPort and the URL are rewritten only when IPV6Util returns a different host,
        /// using the same after-"//" replacement as ReplaceHostWithPort.
        /// </summary>
        protected void IPV6CheckAndReplace() {
            string oldHost = m_host;
            string hostNew = m_host;
            System.Net.Sockets.AddressFamily type = System.Net.Sockets.AddressFamily.InterNetwork;
            IPV6Util.GetIpType(m_host, m_port, out hostNew, out type);
            m_host = hostNew;

            if (!oldHost.Equals(m_host)) {
                string oldHostWithPort = m_hostWithPort;
                if (!string.IsNullOrEmpty(m_port)) {
                    m_hostWithPort = m_host + ":" + m_port;
                } else {
                    m_hostWithPort = m_host;
                }
                m_url = new Regex("(?<=//)" + Regex.Escape(oldHostWithPort)).Replace(m_url, m_hostWithPort, 1);
            }
        }
    }
}
