/*
 * Carries one finish or progress event for a download task, or a finish event for a data task, to
 * Runloop, and Operate, when invoked, calls the matching method on that task. Each send method
 * fills a fresh instance and adds it with Runloop.Add, and Reset clears every field.
 */
namespace Torrenex {
    public class HttpRunLoopParam : RunloopObserver {
        protected long m_curBytes = 0;
        protected long m_totalBytes = 0;
        protected HttpDownloadTask m_downloadTask;
        protected HttpDataTask m_dataTask;
        /// <summary>
        /// Stays 0 until a send method sets HttpTaskFinish or HttpTaskProgress; with 0, Operate
        /// does nothing.
        /// </summary>
        protected int m_msgType = 0;

        public HttpRunLoopParam() { }

        public static int HttpTaskFinish = 1;
        public static int HttpTaskProgress = 2;

        public void SendFinishMsg(HttpDownloadTask task) {
            m_downloadTask = task;
            m_msgType = HttpTaskFinish;
            Runloop.Add(this);
        }

        public void SendDataTaskFinishMsg(HttpDataTask task) {
            m_dataTask = task;
            m_msgType = HttpTaskFinish;
            Runloop.Add(this);
        }

        public void SendProgressMsg(HttpDownloadTask task, long curBytes, long totalBytes) {
            m_downloadTask = task;
            m_msgType = HttpTaskProgress;
            m_curBytes = curBytes;
            m_totalBytes = totalBytes;
            Runloop.Add(this);
        }

        /// <summary>
        /// Both tasks are checked, but any single send method on a fresh instance sets only one of
        /// them.
        /// </summary>
        public override void Operate() {
            if (m_downloadTask != null) {
                if (m_msgType == HttpTaskFinish) {
                    m_downloadTask.OnDownloadTaskFinish();
                } else if (m_msgType == HttpTaskProgress) {
                    m_downloadTask.OnDowloadTaskProgress(m_curBytes, m_totalBytes);
                }
            }

            if (m_dataTask != null) {
                if (m_msgType == HttpTaskFinish) {
                    m_dataTask.OnTaskFinish();
                }
            }
        }

        public override void Reset() {
            m_curBytes = 0;
            m_totalBytes = 0;
            m_downloadTask = null;
            m_dataTask = null;
            m_msgType = 0;
        }
    }
}
