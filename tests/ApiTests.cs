/*
 * Runs the Api client against three endpoints: the service named by BuildInfo.ApiUrl, an address
 * with no listener, and a small local HttpListener that answers with scripted bodies. Each test
 * checks how the reply maps to an ApiResult, its Code and its MaxFile. The tests expect that
 * service to accept the token test-token-1 and to refuse the others.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace JalnoZo.Tests
{
    public class ApiTests
    {
        readonly Api api = new Api(BuildInfo.ApiUrl);

        [Fact]
        public void InfoGivesTheLimitsAndUnknownTokensAreRefused()
        {
            ApiAnswer ok = api.GetInfo("test-token-1");
            Assert.Equal(ApiResult.Ok, ok.Result);
            // 2L << 20 is 2 MiB (2,097,152 bytes), so this is the service's file limit for this
            // token.
            Assert.Equal(2L << 20, ok.MaxFile);
            ApiAnswer bad = api.GetInfo("no-such-token");
            Assert.Equal(ApiResult.Refused, bad.Result);
            Assert.Equal(100, bad.Code);
            Assert.Contains("не е приет", FolderForm.Explain(bad));
        }

        [Fact]
        public void TooLargeBodyIsRefusedWith413()
        {
            // 4 << 20 makes a 4 MiB body, twice that limit, and the refusal must carry the HTTP
            // code 413.
            ApiAnswer a = api.SubmitDoc("test-token-1", "big.pdf", new MemoryStream(new byte[4 << 20]));
            Assert.Equal(ApiResult.Refused, a.Result);
            Assert.Equal(413, a.Code);
        }

        [Fact]
        public void NoServerIsNotSent()
        {
            Assert.Equal(ApiResult.NotSent, new Api("http://127.0.0.1:1/").GetInfo("test-token-1").Result);
        }

        [Fact]
        public void RepliesWithoutJsonAreUnclearAndTextBeforeJsonIsSkipped()
        {
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:18090/");
                server.Start();
                // The first body holds no JSON at all. The second puts a warning line before the
                // JSON, and its "8k" limit must come back as 8 × 1024 = 8192 bytes.
                var replies = new[] { "<html>Fatal error</html>", "Warning: x\n{\"error\":\"0\",\"upload_max_filesize\":\"8k\"}" };
                new Thread(() =>
                {
                    foreach (string r in replies)
                    {
                        // GetContext blocks until a request arrives, so the two replies go out in
                        // order, one for each GetInfo call below.
                        HttpListenerContext ctx = server.GetContext();
                        ctx.Request.InputStream.CopyTo(Stream.Null);
                        byte[] b = Encoding.UTF8.GetBytes(r);
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                }) { IsBackground = true }.Start();
                var local = new Api("http://127.0.0.1:18090/");
                Assert.Equal(ApiResult.Unclear, local.GetInfo("t").Result);
                ApiAnswer ok = local.GetInfo("t");
                Assert.Equal(ApiResult.Ok, ok.Result);
                Assert.Equal(8192, ok.MaxFile);
            }
        }
    }
}
