/*
 * Downloads one HTTP resource to SavePath through a sibling ".download" partial file, resuming
 * from that file when its tail record still checks out. Start clears stale files and requests a
 * range from the resume offset; ResponseCallback checks status and sizes, and ReadData writes each
 * chunk followed by a 20-byte tail of marker, total size and bytes written, which the next chunk
 * overwrites. When the stream ends, EndDownload drops the tail and renames the file. Finish and
 * progress events go through HttpRunLoopParam, and OnDownloadTaskFinish either retries the next
 * candidate host on host errors or calls the finish handler.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using UnityEngine;

namespace Torrenex {
    public class HttpDownloadTask {

        public delegate void OnTaskFinish(HttpDownloadTask task, Error error);
        public delegate void OnTaskProgress(HttpDownloadTask task, int curCount, int totalCount);

        private OnTaskProgress m_onTaskProgress;
        private OnTaskFinish m_onTaskFinish;

        protected HttpWebRequest m_webRequest;
        protected HttpWebResponse m_response;
        protected Stream m_stream;
        protected AsyncCallback m_resCallback;
        protected AsyncCallback m_readCallback;
        protected RemoteCertificateValidationCallback m_sslCallback;
        /// <summary>
        /// Sized MaxRead plus FileTailLength so a full chunk still leaves room for the tail, and
        /// both go to disk in one Write.
        /// </summary>
        protected byte[] m_byteBuffer;
        protected Error m_error;
        protected string m_filePath;
        protected string m_fileName;
        protected string m_midFileName;
        protected string m_midFilePath;
        /// <summary>
        /// Full size reported by the server; m_writedBytes below is both the resume offset and the
        /// data length of the partial file, tail excluded.
        /// </summary>
        protected long m_totalBytes = 0;
        protected long m_writedBytes = 0;
        /// <summary>
        /// Last whole percent sent, so progress messages go out only when it changes.
        /// </summary>
        protected int m_curProcess = 0;
        protected FileStream m_midFile;
        protected HttpRequest m_rawRequest;

        private static int MaxRead = 8192;
        /// <summary>
        /// Marker at the start of every tail; IsMidFile rejects a tail that does not begin with it.
        /// </summary>
        private static byte[] VerifyCode = new byte[] {98, 111, 121, 105};
        /// <summary>
        /// Tail length: 4 marker bytes, then 8 bytes of total size and 8 of bytes written, as
        /// AppendTail lays them out.
        /// </summary>
        private static int FileTailLength = 20;

        public HttpDownloadTask() { 
            m_resCallback = new AsyncCallback(ResponseCallback);
            m_readCallback = new AsyncCallback(ReadData);
        }

        public void Start(string url) {
            Start(new HttpRequest(url));
        }

        /// <summary>
        /// SavePath must be set first, or the task finishes at once with an error.
        /// ClearInterferenceFile runs before the request is built because its IsMidFile check loads
        /// the resume offset used for the Range header.
        /// </summary>
        public void Start(HttpRequest request) {
            if (!InitNamesAndPaths()) {
                SendFinishMsg();
                return;
            }
            m_rawRequest = request;

            ClearInterferenceFile();
            m_webRequest = HttpUtil.GenHttpWebRequest(m_rawRequest, out m_error);
            HttpURL url = m_rawRequest.GetFinalURL();
            StartWithHttpURL(url);
        }

        /// <summary>
        /// Clean leaves m_writedBytes as it was, so the retry on the candidate host resumes where
        /// the last attempt stopped.
        /// </summary>
        protected void StartUseCandidate() {
            m_webRequest = HttpUtil.GenCandidateHttpWebRequest(m_rawRequest, out m_error);
            HttpURL url = m_rawRequest.CurCandidateURL();
            StartWithHttpURL(url);
        }

        /// <summary>
        /// A request build error finishes the task without a network call. For HTTPS the
        /// certificate check joins the process-wide ServicePointManager callback until
        /// OnDownloadTaskFinish removes it. The range starts at m_writedBytes, so with 8192 bytes
        /// kept the server is asked for byte 8192 onward.
        /// </summary>
        protected void StartWithHttpURL(HttpURL url) {
            if (m_error == null) {
                if (url.IsHttps) {
                    m_sslCallback = new RemoteCertificateValidationCallback(SSLCallback);
                    ServicePointManager.ServerCertificateValidationCallback 
                        += m_sslCallback;
                }

                m_webRequest.Method = "GET";
                m_webRequest.AddRange(m_writedBytes);
                m_webRequest.BeginGetResponse(m_resCallback, this);
            } else {
                SendFinishMsg();
            }
        }

        public string SavePath {
            get { return m_filePath;}
            set {  m_filePath = value;}
        }

        public string FileName {
            get { return m_fileName;}
        }

        public OnTaskProgress OnTaskProgressCallback {
            set {
                m_onTaskProgress = value;
            }
        }

        public OnTaskFinish OnTaskFinishCallback {
            set {
                m_onTaskFinish = value;
            }
        }

        /// <summary>
        /// A failing status or size check ends the task here; otherwise ReadData keeps reading.
        /// Every exception is caught, so a failure still ends in a finish message.
        /// </summary>
        private void ResponseCallback(IAsyncResult result) {
            try {
                m_response = (HttpWebResponse)m_webRequest.EndGetResponse(result);

                if (!AdjustFilesizeFromResponse()) {
                    SendFinishMsg();
                    return;
                }

                m_stream = m_response.GetResponseStream();
                m_byteBuffer = new byte[MaxRead + FileTailLength];
                m_stream.BeginRead(m_byteBuffer, 0, MaxRead, m_readCallback, this);
            } catch(WebException e) {
                // An error status such as 416 throws here, so its reply is checked as well, then
                // left open for GenHttpError.
                m_response = e.Response as HttpWebResponse;
                if (m_response != null) {
                    AdjustFilesizeFromResponse();
                    m_response = null;
                }
                SendWebExceptionMsg(e);
            } catch(Exception e) {
                // Other failures, such as a size header that Convert.ToInt64 cannot parse, get the
                // generic error code.
                RecordHttpError(ErrorCode.HttpOtherError, e.Message);
                SendFinishMsg();
            }
        }

        private void ReadData(IAsyncResult result) {
            int readByteCount = 0;
            try {
                readByteCount = m_stream.EndRead(result);
                // Zero bytes means the stream ended; EndDownload decides whether the download is
                // complete.
                if (readByteCount <= 0) {
                    EndDownload();
                    SendFinishMsg();
                    return;
                }

                // Opened on the first chunk and kept open; OpenOrCreate keeps resume data already
                // on disk.
                if (m_midFile == null) {
                    m_midFile = new FileStream(m_midFilePath, FileMode.OpenOrCreate);
                }

                // Seeking to the data length before this chunk writes it over the previous tail:
                // with 8192 bytes kept, the next chunk starts at 8192 and its tail follows the new
                // data.
                m_midFile.Seek(m_writedBytes, SeekOrigin.Begin);
                // Advanced before AppendTail so the tail records the count including this chunk.
                m_writedBytes += readByteCount;

                AppendTail(m_byteBuffer, readByteCount);

                // Flush keeps the on-disk tail in step with the data, which IsMidFile relies on
                // when resuming.
                m_midFile.Write(m_byteBuffer, 0, readByteCount + FileTailLength);
                m_midFile.Flush();

                CaculProcess();
                m_stream.BeginRead(m_byteBuffer, 0, MaxRead, m_readCallback, this);
            } catch(WebException e) {
                SendWebExceptionMsg(e);
            } catch(IOException e) {
                RecordHttpError(ErrorCode.HttpOtherError, e.Message);
                SendFinishMsg();
            }
        }

        /// <summary>
        /// Example: "C:\data\a.bin" becomes "C:/data/a.bin", with name "a.bin" and partial path
        /// "C:/data/a.bin.download".
        /// </summary>
        protected bool InitNamesAndPaths() {
            if (m_filePath == null || m_filePath.Length == 0) {
                RecordHttpError(ErrorCode.HttpOtherError, "File path is empty");
                return false;
            }

            int tagPos = m_filePath.IndexOf("\\");
            while(tagPos != -1) {
                m_filePath = m_filePath.Replace("\\", "/");
                tagPos = m_filePath.IndexOf("\\");
            }

            int fileNamePos = m_filePath.LastIndexOf("/");
            if (fileNamePos != -1) {
                m_fileName = m_filePath.Substring(fileNamePos+1);
            }

            m_midFileName = m_fileName + ".download";
            m_midFilePath = m_filePath + ".download";
            return true;
        }

        /// <summary>
        /// A file at the target path is removed, with its read-only flag cleared first, because
        /// MoveTo in EndDownload fails when the target exists. The partial file survives only if
        /// IsMidFile accepts it, and that check also loads the resume counters.
        /// </summary>
        protected void ClearInterferenceFile() {
            if (m_filePath.Length == 0) {
                return;
            }

            if (File.Exists(m_filePath)) {
                File.SetAttributes(m_filePath, FileAttributes.Normal);               
                File.Delete(m_filePath);
            }

            if (!IsMidFile(m_midFilePath) && File.Exists(m_midFilePath)) {
                File.Delete(m_midFilePath);
            }
        }

        /// <summary>
        /// A partial file passes when it holds at least a tail, the tail starts with VerifyCode,
        /// written is below total, and written equals the length minus the tail. Example: a
        /// 1020-byte file whose tail records 1000 of 5000 passes; the same tail on a 1030-byte file
        /// fails. Any rejection resets both counters to 0.
        /// </summary>
        protected bool IsMidFile(string path) {
            FileInfo fileInfo = new FileInfo(path);
            FileStream midFile =new FileStream(path, FileMode.OpenOrCreate);

            bool isCorrectFile = true;
            long midFileLength = fileInfo.Length;
            isCorrectFile = midFileLength >= FileTailLength;
            if (isCorrectFile) {
                long startTailPos = midFileLength - FileTailLength;
                midFile.Seek(startTailPos, SeekOrigin.Begin);
                byte[] tailCtn = new byte[FileTailLength];
                midFile.Read(tailCtn, 0, FileTailLength);

                isCorrectFile = HasVerifyCode(tailCtn);
                if (isCorrectFile) {
                    m_totalBytes = GetTotalBytes(tailCtn);
                    m_writedBytes = GetWritedBytes(tailCtn);

                    isCorrectFile = m_writedBytes < m_totalBytes;
                    if (isCorrectFile) {
                        isCorrectFile = m_writedBytes == (midFileLength - FileTailLength);
                    }
                }
            }

            if (!isCorrectFile) {
                m_totalBytes = 0;
                m_writedBytes = 0;
            }

            midFile.Close();
            return isCorrectFile;
        }

        private bool HasVerifyCode(byte[] tailCtn) {
            for (int i = 0; i < VerifyCode.Length; i++) {
                if (VerifyCode[i] != tailCtn[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Bytes 4 to 11 of the tail, where AppendTail puts the total; BitConverter uses the
        /// machine's byte order both ways.
        /// </summary>
        private long GetTotalBytes(byte[] tailCtn) {
            return BitConverter.ToInt64(tailCtn, 4);
        }

        private long GetWritedBytes(byte[] tailCtn) {
            return BitConverter.ToInt64(tailCtn, 12);
        }

        /// <summary>
        /// ReadData passes the chunk length as startPos, so the tail follows the data and needs
        /// FileTailLength free bytes there.
        /// </summary>
        private void AppendTail(byte[] buffer, int startPos) {
            int pos = startPos;
            for (int i = 0; i < VerifyCode.Length; i++) {
                buffer[pos] = VerifyCode[i];
                pos++;
            }

            byte[] totalBytes = BitConverter.GetBytes(m_totalBytes);
            for (int i = 0; i < 8; i++) {
                buffer[pos] = totalBytes[i];
                pos++;
            }

            byte[] writedBytes = BitConverter.GetBytes(m_writedBytes);
            for (int i = 0; i < 8; i++) {
                buffer[pos] = writedBytes[i];
                pos++;
            }
        }

        /// <summary>
        /// Only 200 and 206 continue; a 416 also deletes the partial file, whose offset the server
        /// rejected, and other statuses are recorded with their HTTP code.
        /// </summary>
        private bool AdjustFilesizeFromResponse() {
            HttpStatusCode code = m_response.StatusCode;
            if (code != HttpStatusCode.OK && code != HttpStatusCode.PartialContent) {
                if (code == HttpStatusCode.RequestedRangeNotSatisfiable) {
                    if (File.Exists(m_midFilePath)) {
                        File.SetAttributes(m_midFilePath, FileAttributes.Normal);
                        File.Delete(m_midFilePath);
                    }
                }

                RecordHttpError((int)code, m_response.StatusDescription);
                return false;
            }

            long totalBytes = 0;
            if (code == HttpStatusCode.PartialContent) {
                // The total follows the "/", e.g. "bytes 8192-9999/10000" gives 10000.
                string totalBytesStr = m_response.GetResponseHeader("Content-Range");
                string[] totalStrs = totalBytesStr.Split(new char[] {'/'});
                if (totalStrs.Length == 2) {
                    totalBytes = Convert.ToInt64(totalStrs[1]);
                } else {
                    RecordHttpError(ErrorCode.HttpOtherError, "Content-Range is null");
                    return false;
                }
            } else {
                string totalBytesStr = m_response.GetResponseHeader("Content-Length");
                if (totalBytesStr == null || totalBytesStr.Equals(string.Empty)) {
                    RecordHttpError(ErrorCode.HttpOtherError, "Content-Length is null");
                    return false;
                }
                totalBytes = Convert.ToInt64(totalBytesStr);
            }

            // A changed total means the server file differs, and a 200 reply carries the whole
            // file, so resuming is abandoned and writing restarts at 0.
            if (totalBytes != m_totalBytes || code == HttpStatusCode.OK) {
                // A 206 reply starts at the old offset, so a changed file's part is dropped and the
                // task fails; the next Start begins at 0.
                bool isChangedPart = code == HttpStatusCode.PartialContent && m_writedBytes > 0;
                if (File.Exists(m_midFilePath)) {
                    m_writedBytes = 0;
                    File.SetAttributes(m_midFilePath, FileAttributes.Normal);
                    File.Delete(m_midFilePath);
                }

                m_totalBytes = totalBytes;
                if (isChangedPart) {
                    RecordHttpError(ErrorCode.HttpOtherError, "File changed on server");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The stream end counts as success only when written equals the server total; otherwise
        /// the partial file stays for a later resume. SetLength cuts off the last tail before the
        /// move to SavePath.
        /// </summary>
        private void EndDownload() {
            if (m_writedBytes == m_totalBytes) {
                // An empty file gets no chunk, so its partial file is opened here.
                if (m_midFile == null) {
                    m_midFile = new FileStream(m_midFilePath, FileMode.OpenOrCreate);
                }
                //设置文件大小
                m_midFile.Flush();
                m_midFile.SetLength(m_totalBytes);
                m_midFile.Close();
                m_midFile = null;

                //重命名文件
                FileInfo fileInfo = new FileInfo(m_midFilePath);
                fileInfo.MoveTo(m_filePath);
            }else {
                RecordHttpError(ErrorCode.HttpOtherError, "Server disconnect");    
            }
        }

        /// <summary>
        /// Whole percent, truncated: 8192 of 10000 gives 81, so one message goes out, and no other
        /// until the value changes.
        /// </summary>
        private void CaculProcess() {
            int process = (int)((m_writedBytes * 1.0/ m_totalBytes) * 100);
            if (process != m_curProcess) {
                m_curProcess = process;

                HttpRunLoopParam msg = new HttpRunLoopParam();
                msg.SendProgressMsg(this, m_writedBytes, m_totalBytes);
            }
        }

        private void RecordHttpError(int code, string error) {
            Error err = new Error();
            err.Domain = ErrorDomain.Http;
            err.Code = code;
            err.Description = error;
            SetError(err);
        }

        private void SetError(Error error) {
             m_error = error;
        }

        /// <summary>
        /// Closes the file, stream and response and aborts the request, nulling each so a second
        /// call does nothing more.
        /// </summary>
        protected void Clean() {
            if (m_midFile != null) {
                m_midFile.Close();
                m_midFile = null;
            }

            if (m_stream != null) {
                m_stream.Close();
                m_stream = null;
            }

            if (m_response != null) {
                m_response.Close();
                m_response = null;
            }

            if (m_webRequest != null) {
                Debug.LogWarning("========>>>>WebRequest.Abort");
                m_webRequest.Abort();
                m_webRequest = null;
            }
        }

        protected void SendFinishMsg() {
            Clean();
            HttpRunLoopParam runParam = new HttpRunLoopParam();
            runParam.SendFinishMsg(this);
        }

        protected void SendWebExceptionMsg(WebException e) {
            Clean();
            // Runs after Clean and replaces any error recorded earlier, such as the status from
            // AdjustFilesizeFromResponse.
            HttpUtil.GenHttpError(e, out m_error);
            HttpRunLoopParam runParam = new HttpRunLoopParam();
            runParam.SendFinishMsg(this);
        }

        protected bool SSLCallback(System.Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Runs for every finish message. The candidate index advances on each finish, success
        /// included; a host error with a candidate left restarts there instead of calling the
        /// finish handler, so the handler is called only when no retry follows.
        /// </summary>
        public void OnDownloadTaskFinish() {

            if (m_sslCallback != null) {
                ServicePointManager.ServerCertificateValidationCallback 
                        -= m_sslCallback;
            }

            HttpURL nextCandidateURL = null;
            if(m_rawRequest != null) {
                m_rawRequest.MoveNextCandidateHost();
                nextCandidateURL = m_rawRequest.CurCandidateURL();
            }
            bool hasUsingCandidateHost = false;

            if (HttpUtil.IsHostError(m_error)) {
                if (nextCandidateURL != null) {
                    hasUsingCandidateHost = true;
                }
            }

            if(!hasUsingCandidateHost) {
                if(m_onTaskFinish != null) {
                    m_onTaskFinish(this, m_error);
                }
            }

            if(hasUsingCandidateHost) {
                StartUseCandidate();
            }
        }

        public void OnDowloadTaskProgress(long curBytes, long totalBytes) {
            if (m_onTaskProgress != null) {
                m_onTaskProgress(this, (int)curBytes, (int)totalBytes);
            }
        }
    }
}
