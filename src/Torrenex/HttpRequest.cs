/*
 * Holds one HTTP request's URL, method, timeout, body and query parameters, and produces the final
 * URL that HttpUtil builds web requests from. GetFinalURL merges parameters into the URL or body
 * whenever something changed. A '#'-separated host list yields candidate URLs, one per
 * MoveNextCandidateHost call, with only host and port swapped.
 */
using System;
using System.Collections.Generic;

namespace Torrenex {

    public class HttpRequest {
        protected string m_candidateHosts;
        protected string[] m_candidateHostArray;
        protected int m_nextCandidateHostIndex = 0;

        protected string m_rawURL;
        protected HttpURL m_httpURL = new HttpURL();
        protected HttpURL m_curCandidateURL;
        protected int m_timeout = 20;
        protected string m_httpMethod = "GET";
        protected string m_httpBody;
        protected Dictionary<string, string> m_mapParams = new Dictionary<string,string>();
        /// <summary>
        /// Set by every change to the URL or parameters; GetFinalURL rebuilds only while it is set.
        /// </summary>
        protected bool m_isDirty = true;

        public HttpRequest(string strURL) {
            m_rawURL = strURL;
            m_httpURL.Parse(strURL);
        }

        public void AddParam(string key, string value) {
            // Null keys or values are ignored; Dictionary.Add throws on a key added twice.
            if (key != null && value != null) {
                m_isDirty = true;
                m_mapParams.Add(key, value);
            }
        }

        public int Timeout {
            get {return m_timeout;}
            set {m_timeout = value;}
        }

        public void SetUrl(string szURL) {
            m_isDirty = true;
            m_rawURL = szURL;
            m_httpURL.Parse(szURL);
        }

        public HttpURL GetURL() {
            return m_httpURL;
        }


        public string HttpMethod {
            get {return m_httpMethod;}
            set {m_httpMethod = value;}
        }

        public void SetPostMethod() {
            m_httpMethod = "POST";
        }
        public void SetGetMethod() {
            m_httpMethod = "GET";
        }

        public string HttpBody {
            get { return m_httpBody;} 
            set {m_httpBody = value;}
        }

        /// <summary>
        /// Returns the same HttpURL object each time, reparsed in place, so callers holding it see
        /// later rebuilds.
        /// </summary>
        public HttpURL GetFinalURL() {
            if(m_isDirty) {
                // Built from the URL as given, so params merged by an earlier call are not added
                // twice.
                string finalURL=m_rawURL;
                string paramString = ToParamsUrl();
                if (paramString.Length != 0) {
                    // When the URL already has a query the params are joined to it with "&":
                    // "a?x=1" plus "y=2" gives "a?x=1&y=2".
                    if (finalURL.IndexOf("?") != -1) {
                        finalURL += "&" + paramString;
                    } else if (m_httpMethod.Equals("GET")){
                        finalURL += "?" + paramString;
                    } else {
                        // A non-GET request without a query sends the params as its body,
                        // replacing any HttpBody set before; e.g. POST with a=1 gets the body
                        // "a=1".
                        m_httpBody = paramString;
                    }
                }
                m_httpURL.Parse(finalURL);

                m_isDirty = false;
            }
            
            return m_httpURL;
        }

        public string CandidateHosts {
            get {return m_candidateHosts;}
            set {
                 // Example: "h1:8080#h2" gives "h1:8080" and "h2"; a null value keeps the previous
                 // array.
                 m_candidateHosts = value;
                 if(m_candidateHosts!= null) {
                    m_candidateHostArray = m_candidateHosts.Split(new char[]{'#'});
                 }
            }
        }

        public HttpURL CurCandidateURL() {
            return m_curCandidateURL;
        }

        /// <summary>
        /// Each call swaps the next listed host into one candidate URL, copied from the final URL
        /// on first use. Past the end, or with no list, the candidate becomes null, which callers
        /// read as nothing left to try.
        /// </summary>
        public void MoveNextCandidateHost() {
            if (m_candidateHostArray == null) {
                m_curCandidateURL = null;
                return;
            }

            if (m_nextCandidateHostIndex >= m_candidateHostArray.Length) {
                m_curCandidateURL = null;
                return;
            }

            string hostWithPort = m_candidateHostArray[m_nextCandidateHostIndex];
            if (m_curCandidateURL == null) {
                HttpURL httpURL = GetFinalURL();
                m_curCandidateURL = new HttpURL();
                m_curCandidateURL.Parse(httpURL.Url);
            }

            m_curCandidateURL.ReplaceHostWithPort(hostWithPort);
            m_nextCandidateHostIndex++;
        }

        /// <summary>
        /// Joins key=value pairs with '&amp;' in the dictionary's enumeration order, inserting keys
        /// and values as given; an empty map gives an empty string, which GetFinalURL treats as no
        /// params.
        /// </summary>
        protected string ToParamsUrl() {
            string paramStr = string.Empty;

            Dictionary<string,string>.Enumerator iter = m_mapParams.GetEnumerator();
            bool isFirst = true;
            while(iter.MoveNext()) {
                if (isFirst) {
                    isFirst = false;
                } else {
                    paramStr += "&";
                }
                KeyValuePair<string,string> pair = iter.Current;
                string key = pair.Key;
                string value = pair.Value;

                paramStr += key;
                paramStr += "=";
                paramStr += value;
            }

            return paramStr;
        }
    }
}
