using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torrenex;
using Xunit;

namespace Tests
{
    public class HttpRequestTests
    {
        [Fact]
        public void FinalUrlPutsGetParamsInTheQueryAndOtherParamsInTheBody()
        {
            var withQuery = new HttpRequest("http://127.0.0.1:8080/a?x=1");
            withQuery.AddParam("y", "2");
            Assert.Equal("http://127.0.0.1:8080/a?x=1&y=2", withQuery.GetFinalURL().Url);

            var get = new HttpRequest("http://127.0.0.1:8080/a");
            get.AddParam("y", "2");
            Assert.Equal("http://127.0.0.1:8080/a?y=2", get.GetFinalURL().Url);

            var post = new HttpRequest("http://127.0.0.1:8080/a");
            post.SetPostMethod();
            post.AddParam("y", "2");
            Assert.Equal("http://127.0.0.1:8080/a", post.GetFinalURL().Url);
            Assert.Equal("y=2", post.HttpBody);

            withQuery.AddParam("z", "3");
            Assert.Equal("http://127.0.0.1:8080/a?x=1&y=2&z=3", withQuery.GetFinalURL().Url);
        }

        [Fact]
        public void UrlGivesHostPortHttpsAndIpFlag()
        {
            var url = new HttpURL();
            url.Parse("https://example.com:8443/p?q=1");
            Assert.Equal(("example.com", "8443", true, false), (url.Host, url.Port, url.IsHttps, url.IsIP));
            url.Parse("http://example.com/p?next=https://other.com/x");
            Assert.Equal(("example.com", false), (url.Host, url.IsHttps));
            url.Parse("https://example.com:8443/p?q=1");

            url.ReplaceHostWithPort("127.0.0.1");
            Assert.Equal("https://127.0.0.1/p?q=1", url.Url);
            Assert.Equal(("127.0.0.1", "", true), (url.Host, url.Port, url.IsIP));
            // A host that also occurs in the scheme is replaced where the host stands.
            url.Parse("https://s/p");
            url.ReplaceHostWithPort("t");
            Assert.Equal("https://t/p", url.Url);
        }

        [Fact]
        public void IpHostsAreRecognisedAndKeptWhereThisMachineReachesThem()
        {
            Assert.True(IPV6Util.IsIP("127.0.0.1"));
            Assert.True(IPV6Util.IsIP("::1"));
            Assert.False(IPV6Util.IsIP("example.com"));
            Assert.False(IPV6Util.IsIP("1"));

            IPV6Util.GetIpType("::1", "80", out string host, out AddressFamily family);
            Assert.Equal(("::1", AddressFamily.InterNetworkV6), (host, family));
            IPV6Util.GetIpType("127.0.0.1", "80", out host, out family);
            Assert.Equal(("127.0.0.1", AddressFamily.InterNetwork), (host, family));
        }

        [Fact]
        public void EachCandidateHostGivesTheFinalUrlOnItThenNull()
        {
            var request = new HttpRequest("http://main:80/p");
            request.AddParam("x", "1");
            request.CandidateHosts = "h1#h2:81";

            request.MoveNextCandidateHost();
            Assert.Equal("http://h1/p?x=1", request.CurCandidateURL().Url);
            request.MoveNextCandidateHost();
            Assert.Equal("http://h2:81/p?x=1", request.CurCandidateURL().Url);
            request.MoveNextCandidateHost();
            Assert.Null(request.CurCandidateURL());
        }
    }

    public class HttpErrorTests
    {
        [Theory]
        [InlineData(WebExceptionStatus.NameResolutionFailure, ErrorCode.HttpDNSLookupFailed)]
        [InlineData(WebExceptionStatus.Timeout, ErrorCode.HttpTimeout)]
        [InlineData(WebExceptionStatus.ConnectFailure, ErrorCode.HttpNetworkConnectionLost)]
        [InlineData(WebExceptionStatus.ServerProtocolViolation, ErrorCode.HttpCannotParseResponse)]
        [InlineData(WebExceptionStatus.TrustFailure, ErrorCode.HttpServerCertificateUntrusted)]
        [InlineData(WebExceptionStatus.SecureChannelFailure, ErrorCode.HttpSecureConnectionFailed)]
        [InlineData(WebExceptionStatus.RequestCanceled, ErrorCode.HttpOtherError)]
        [InlineData(WebExceptionStatus.UnknownError, 0)]
        public void EachWebExceptionStatusGetsItsCode(WebExceptionStatus status, int code)
        {
            HttpUtil.GenHttpError(new WebException("failed", status), out Error error);
            Assert.Equal((code, (int)status, "failed"), (error.Code, error.NativeCode, error.Description));
        }

        [Fact]
        public void OnlyHostErrorsMoveToABackupHost()
        {
            Assert.False(HttpUtil.IsHostError(null));
            Assert.True(HttpUtil.IsHostError(new Error { Code = ErrorCode.HttpDNSLookupFailed }));
            Assert.True(HttpUtil.IsHostError(new Error { NativeCode = (int)WebExceptionStatus.Timeout }));
            Assert.False(HttpUtil.IsHostError(new Error { Code = 404, NativeCode = (int)WebExceptionStatus.ProtocolError }));
            HttpUtil.GenHttpError(new WebException("refused", WebExceptionStatus.ConnectFailure), out Error refused);
            Assert.True(HttpUtil.IsHostError(refused));
        }
    }

    public class HttpDataTaskTests : IDisposable
    {
        private readonly LocalServer m_server = new LocalServer();
        private string m_data;
        private Error m_error;
        private int m_finishThread;

        public HttpDataTaskTests()
        {
            m_server.Files["/hello.txt"] = Encoding.UTF8.GetBytes("hello from the server");
        }

        private void Fetch(HttpRequest request)
        {
            var task = new HttpDataTask();
            bool finished = false;
            task.OnTaskFinishCallback = (t, data, error) =>
            {
                (m_data, m_error, finished) = (data, error, true);
                m_finishThread = Environment.CurrentManagedThreadId;
            };
            task.Start(request);
            LocalServer.Pump(() => finished);
        }

        [Fact]
        public void FetchesTextOnTheThreadThatPumpsRunloop()
        {
            Fetch(new HttpRequest(m_server.Url("/hello.txt")));
            Assert.Equal(("hello from the server", null), (m_data, m_error));
            Assert.Equal(Environment.CurrentManagedThreadId, m_finishThread);
            Assert.Equal("GET", m_server.LastMethod);
        }

        [Fact]
        public void PostsTheBody()
        {
            var request = new HttpRequest(m_server.Url("/hello.txt"));
            request.HttpBody = "hello=world";
            Fetch(request);
            Assert.Equal(("POST", "hello=world"), (m_server.LastMethod, m_server.LastBody));
            Assert.Equal(("hello from the server", null), (m_data, m_error));
        }

        [Fact]
        public void ReportsHttpStatusAndBadUrl()
        {
            Fetch(new HttpRequest(m_server.Url("/missing.txt")));
            Assert.Equal(404, m_error.Code);

            Fetch(new HttpRequest(""));
            Assert.Equal(ErrorCode.HttpBadUrl, m_error.Code);

            m_server.Files["/cut.txt"] = new byte[100000];
            m_server.CutAfter = 30000;
            Fetch(new HttpRequest(m_server.Url("/cut.txt")));
            Assert.Equal(ErrorCode.HttpNetworkConnectionLost, m_error.Code);
        }

        [Fact]
        public void RetriesOnTheBackupHostWhenTheFirstTimesOut()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var request = new HttpRequest("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/hello.txt");
                request.Timeout = 1;
                request.CandidateHosts = "127.0.0.1:" + m_server.Port;
                Fetch(request);
                Assert.Equal(("hello from the server", null), (m_data, m_error));
            }
            finally
            {
                silent.Stop();
            }
        }

        public void Dispose() => m_server.Dispose();
    }

    public class HttpDownloadTaskTests : IDisposable
    {
        private readonly LocalServer m_server = new LocalServer();
        private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
        private readonly byte[] m_file = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
        private readonly HttpDownloadTask m_task = new HttpDownloadTask();
        private readonly string m_savePath;
        private Error m_error;
        private int m_lastProgress;

        public HttpDownloadTaskTests()
        {
            m_server.Files["/big.bin"] = m_file;
            m_savePath = Path.Combine(m_dir, "big.bin");
            m_task.SavePath = m_savePath;
            m_task.OnTaskProgressCallback = (t, cur, total) => m_lastProgress = cur;
        }

        private void Download(Action start)
        {
            bool finished = false;
            m_task.OnTaskFinishCallback = (t, error) => (m_error, finished) = (error, true);
            start();
            LocalServer.Pump(() => finished);
        }

        [Fact]
        public void DownloadsToSavePathWithProgress()
        {
            Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
            Assert.Null(m_error);
            Assert.Equal(m_file, File.ReadAllBytes(m_savePath));
            Assert.False(File.Exists(m_savePath + ".download"));
            Assert.Equal(m_file.Length, m_lastProgress);

            m_server.Files["/empty.bin"] = new byte[0];
            m_server.IgnoreRange = true;
            Download(() => m_task.Start(new HttpRequest(m_server.Url("/empty.bin"))));
            Assert.Null(m_error);
            Assert.Empty(File.ReadAllBytes(m_savePath));
        }

        [Fact]
        public void ResumesAnInterruptedDownload()
        {
            m_server.CutAfter = 30000;
            Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
            Assert.NotNull(m_error);
            Assert.Equal(30000 + 20, new FileInfo(m_savePath + ".download").Length);

            Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
            Assert.Null(m_error);
            Assert.Equal("bytes=30000-", m_server.LastRange);
            Assert.Equal(m_file, File.ReadAllBytes(m_savePath));

            // A server that ignores Range sends the whole file again.
            m_server.CutAfter = 30000;
            Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
            m_server.IgnoreRange = true;
            Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
            Assert.Null(m_error);
            Assert.Equal(m_file, File.ReadAllBytes(m_savePath));
        }

        [Fact]
        public void APartOfAFileThatChangedOnTheServerIsDroppedAndTheNextStartGetsTheNewFile()
        {
            // A longer file answers the resume with 206 and another total, a shorter one with 416.
            foreach (int length in new[] { 120000, 20000 })
            {
                m_server.Files["/big.bin"] = m_file;
                m_server.CutAfter = 30000;
                Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
                byte[] changed = Enumerable.Range(0, length).Select(i => (byte)(i * 3)).ToArray();
                m_server.Files["/big.bin"] = changed;
                Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
                Assert.NotNull(m_error);
                Download(() => m_task.Start(new HttpRequest(m_server.Url("/big.bin"))));
                Assert.Null(m_error);
                Assert.Equal(changed, File.ReadAllBytes(m_savePath));
            }
        }

        [Fact]
        public void DownloadsAUrlString()
        {
            Download(() => m_task.Start(m_server.Url("/big.bin")));
            Assert.Null(m_error);
            Assert.Equal(m_file, File.ReadAllBytes(m_savePath));
        }

        [Fact]
        public void AnEmptyUrlFinishesWithBadUrl()
        {
            Download(() => m_task.Start(new HttpRequest("")));
            Assert.Equal(ErrorCode.HttpBadUrl, m_error.Code);
        }

        public void Dispose()
        {
            m_server.Dispose();
            Directory.Delete(m_dir, true);
        }
    }
}
