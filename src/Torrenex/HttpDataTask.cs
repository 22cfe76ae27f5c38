/*
 * Runs one HTTP request asynchronously on the thread pool. It builds an HttpWebRequest from an
 * HttpRequest, writes a UTF-8 body if there is one, then reads the response in 8192-byte chunks
 * into a memory stream. Success and failure both end by posting a finish message through
 * HttpRunLoopParam, with any error stored in m_error first. OnTaskFinish then either retries on
 * the request's next candidate host, when the error counts as a host error and a candidate URL
 * remains, or decodes the collected bytes and calls the finish delegate. State for an attempt
 * lives in fields, and Clean resets it between attempts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Torrenex
{
    public class HttpDataTask
    {
        /// <summary>
        /// data is the decoded UTF-8 response, or null when no response stream was opened or
        /// decoding failed; error is null on success.
        /// </summary>
        public delegate void OnDataTaskFinish(HttpDataTask task, string data, Error error);

        protected HttpWebRequest m_webRequest;
        protected HttpWebResponse m_response;
        protected Stream m_responseStream;
        protected Stream m_requestStream;
        /// <summary>
        /// These delegates are created once in the constructor and reused for every Begin call,
        /// retries included.
        /// </summary>
        protected AsyncCallback m_resCallback;
        protected AsyncCallback m_readCallback;
        protected AsyncCallback m_writeCallback;
        protected System.Net.Security.RemoteCertificateValidationCallback m_sslCallback;

        private OnDataTaskFinish m_onTaskFinish;
        protected Byte[] m_byteBuffer;
        protected MemoryStream m_ms;
        protected Error m_error;
        protected int m_curCandidateHost;
        protected HttpRequest m_rawRequest;
        protected HttpURL m_curURL;

        public HttpDataTask()
        {
            m_resCallback = new AsyncCallback(ResponseCallback);
            m_readCallback = new AsyncCallback(ReadData);
            m_writeCallback = new AsyncCallback(WriteData);
        }

        /// <summary>
        /// m_error may already be set here if the request could not be built; ThreadTask checks it
        /// and then skips all network work.
        /// </summary>
        public void Start(HttpRequest request)
        {
            m_rawRequest = request;
            m_webRequest = HttpUtil.GenHttpWebRequest(m_rawRequest, out m_error);
            HttpURL url = m_rawRequest.GetFinalURL();
            StartWithHttpURL(url);
        }

        /// <summary>
        /// Called only from OnTaskFinish after MoveNextCandidateHost, so CurCandidateURL is the
        /// host that was just selected.
        /// </summary>
        protected void StartUseCandidate()
        {
            m_webRequest = HttpUtil.GenCandidateHttpWebRequest(m_rawRequest, out m_error);
            HttpURL url = m_rawRequest.CurCandidateURL();
            StartWithHttpURL(url);
        }

        protected void StartWithHttpURL(HttpURL url)
        {
            m_curURL = url;
            // m_curURL carries the chosen URL over to ThreadTask on the pool thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadTask));
        }

        // Will run in non-main thread.
        protected void ThreadTask(Object state)
        {
            // An error from building the web request skips all I/O and goes straight to the finish
            // message, so the callback still fires and carries that error.
            if (m_error == null)
            {
                if (m_curURL.IsHttps)
                {
                    m_sslCallback = new System.Net.Security.RemoteCertificateValidationCallback(SSLCallback);
                    // The handler joins the process-wide ServicePointManager event and stays
                    // attached until OnTaskFinish removes it.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback += m_sslCallback;
                }
                // The URL is needed only for the HTTPS check above, so it is dropped here.
                m_curURL = null;
                try
                {
                    string content = m_rawRequest.HttpBody;
                    if (content != null)
                    {
                        byte[] postData = Encoding.UTF8.GetBytes(content);
                        m_webRequest.ContentLength = postData.Length; // Write请求数据之前必须设置
                        m_requestStream = m_webRequest.GetRequestStream();
                        // With a body, the response is requested only after WriteData has finished
                        // the write; without one, BeginGetResponse is called at once.
                        m_requestStream.BeginWrite(postData, 0, postData.Length, m_writeCallback, this);
                    }
                    else
                    {
                        m_webRequest.BeginGetResponse(m_resCallback, this);
                    }
                }
                catch (WebException e)
                {
                    SendWebExceptionMsg(e);
                }
            }
            else
            {
                SendFinishMsg();
            }
        }

        protected void WriteData(IAsyncResult result)
        {
            try
            {
                m_requestStream.EndWrite(result);
                // 等待异步请求响应。
                m_webRequest.BeginGetResponse(m_resCallback, this);
            }
            catch (WebException e)
            {
                SendWebExceptionMsg(e);
            }
        }

        protected void ResponseCallback(IAsyncResult result)
        {
            try
            {
                m_response = (HttpWebResponse)m_webRequest.EndGetResponse(result);
                // Start reading data from response stream
                m_responseStream = m_response.GetResponseStream();

                m_byteBuffer = new Byte[8192];
                m_ms = new MemoryStream();
                // Each chunk is at most 8192 bytes, the buffer's full length; ReadData keeps
                // reading until the stream ends.
                m_responseStream.BeginRead(m_byteBuffer, 0, 8192, m_readCallback, this);
            }
            catch (WebException e)
            {
                SendWebExceptionMsg(e);
            }
        }

        protected void ReadData(IAsyncResult result)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = m_responseStream.EndRead(result);
                // Zero bytes marks the end of the stream. For example, a 20000-byte body may
                // arrive as reads of 8192, 8192 and 3616 bytes, and then the next read returns 0
                // and posts the finish message.
                if (bytesRead <= 0)
                {
                    SendFinishMsg();
                    return;
                }
                // Write the data to memory stream.
                m_ms.Write(m_byteBuffer, 0, bytesRead);
                // The same buffer is refilled; its previous contents were already copied into
                // m_ms.
                m_responseStream.BeginRead(m_byteBuffer, 0, 8192, m_readCallback, this);
            }
            catch (WebException e)
            {
                SendWebExceptionMsg(e);
            }
            catch (IOException e)
            {
                // A reply cut short throws an IOException, reported as a lost connection.
                SendWebExceptionMsg(new WebException(e.Message, e, WebExceptionStatus.ReceiveFailure, null));
            }
        }

        // HTTPS SSL 验证回调
        protected bool SSLCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when the platform reported no policy errors at
            // all.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public OnDataTaskFinish OnTaskFinishCallback
        {
            set { m_onTaskFinish = value; }
        }

        public void OnTaskFinish()
        {
            if (m_sslCallback != null)
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback -= m_sslCallback;
            }
            // The candidate index moves forward on every finish, success included; it matters only
            // when a host error leads to a retry.
            m_rawRequest.MoveNextCandidateHost();
            HttpURL url = m_rawRequest.CurCandidateURL();
            bool startCandidateTask = false;
            if (HttpUtil.IsHostError(m_error) && url != null)
            {
                startCandidateTask = true;
            }
            if (!startCandidateTask)
            {
                // Notification must come before Clean, which closes m_ms and clears m_error, both
                // of which NotifyFinish reads.
                NotifyFinish();
            }
            Clean();

            if (startCandidateTask)
            {
                // Clean has already aborted the old request and cleared m_error and m_sslCallback,
                // so the new attempt starts from fresh state and registers its own HTTPS handler
                // if needed.
                StartUseCandidate();
            }
        }

        protected void Clean()
        {
            if (m_requestStream != null)
            {
                m_requestStream.Close();
            }
            if (m_responseStream != null)
            {
                m_responseStream.Close();
            }
            if (m_ms != null)
            {
                m_ms.Close();
            }
            if (m_webRequest != null)
            {
                // Abort releases the connection held by the finished or failed attempt before a
                // retry builds a new request.
                m_webRequest.Abort();
            }
            m_webRequest = null;
            m_requestStream = null;
            m_responseStream = null;
            m_error = null;
            m_sslCallback = null;
        }

        protected void SendWebExceptionMsg(WebException e)
        {
            // The exception becomes m_error before the message is posted, so OnTaskFinish can test
            // it for a host error and NotifyFinish can pass it on.
            HttpUtil.GenHttpError(e, out m_error);
            HttpRunLoopParam param = new HttpRunLoopParam();
            param.SendDataTaskFinishMsg(this);
        }

        protected void SendFinishMsg()
        {
            HttpRunLoopParam param = new HttpRunLoopParam();
            param.SendDataTaskFinishMsg(this);
        }

        protected void NotifyFinish()
        {
            if (m_onTaskFinish != null)
            {
                string data = null;
                if (m_ms != null)
                {
                    try
                    {
                        // GetBuffer returns the whole backing array, which can be longer than the
                        // written data, so only Length bytes are decoded; a decoding failure
                        // leaves data null.
                        data = Encoding.UTF8.GetString(m_ms.GetBuffer(), 0, (int)m_ms.Length);
                    }
                    catch (Exception) { }
                }
                if (m_error != null)
                {
                    string errorCode = m_error.ToString() + "_" + m_rawRequest.GetFinalURL().HostWithPort;
                    System.Collections.Generic.Dictionary<string, string> dic = new System.Collections.Generic.Dictionary<string, string>();
                    dic["HttpError"] = errorCode;
                }
                m_onTaskFinish(this, data, m_error);
            }
        }
    }
}
