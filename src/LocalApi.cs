/*
 * Talks to the service's single endpoint with multipart POST requests that carry the token, an
 * action name and, for uploads, the file. The file is streamed in 64 KB chunks with progress
 * reports. Failures are sorted by whether the whole body went out, because after that the server
 * may already hold the file. Another thread can cancel through Abort while the body is still being
 * sent. Replies are parsed as JSON with an "error" field and become an ApiAnswer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace JalnoZo
{
	enum ApiResult { Ok, Refused, NotSent, SendError, Unclear }
	// NotSent  = заявката не е стигнала до сървъра или тялото не е изпратено докрай
	// SendError = тялото е изпратено, но отговор няма - сървърът може вече да има файла

	class ApiAnswer
	{
		public ApiResult Result;
		/// <summary>
		/// Set only together with NotSent, when the caller's cancel check returned true.
		/// </summary>
		public bool Aborted;		// спряно по отказ - не е грешка
		public int Code;
		public string Message = "";
		public string Tech = "";	// техническа подробност - НЕ е за показване
		/// <summary>
		/// Filled from a successful reply through Bytes; the value is 0 when the reply lacks the
		/// field.
		/// </summary>
		public long MaxFile;		// upload_max_filesize на сървъра
		public long MaxPost;		// post_max_size
	}

	// ---------------------------------------------------------------- API

	class Api
	{
		readonly object gate = new object();
		readonly string url;
		HttpWebRequest current;			// за да може качването да се спре отвън
		Func<bool> currentCancel;
		bool canAbort;			// само докато тялото се пуска - после всеки момент може да е обработен

		public int InfoTimeout = 30000;		// getInfo
		public int SubmitTimeout = 180000;	// submitDoc
		/// <summary>
		/// Used as ReadWriteTimeout for both getInfo and submitDoc.
		/// </summary>
		public int WriteTimeout = 60000;	// пълен предел за запис в сокет

		public Api(string url) { this.url = url; }

		public ApiAnswer GetInfo(string token, Func<bool> cancel = null)
		{
			// With no file, the body holds only the key and act fields plus the closing boundary.
			return Post(token, "getInfo", null, null, InfoTimeout, cancel, null);
		}

		// file - отвореният файл, тялото се пуска от него на части
		public ApiAnswer SubmitDoc(string token, string fileName, Stream file, Func<bool> cancel = null, Action<int> progress = null)
		{
			return Post(token, "submitDoc", fileName, file, SubmitTimeout, cancel, progress);
		}

		// Вика се от друга нишка, когато папката се изключи - спира текущото качване
		public void Abort()
		{
			// The request is captured under the lock but aborted outside it. Nothing happens
			// unless Post was given a cancel check, the body is still abortable and that check
			// already returns true.
			HttpWebRequest r = null;
			lock (gate)
			{
				if (current != null && canAbort && currentCancel()) r = current;
			}
			if (r != null) r.Abort();
		}

		ApiAnswer Post(string token, string act, string fileName, Stream file, int timeout, Func<bool> cancel, Action<int> progress)
		{
			const string Crlf = "\r\n";
			// The random GUID makes it unlikely that the boundary also appears inside the file
			// data.
			var boundary = "----JalnoZo" + Guid.NewGuid().ToString("N");

			var head = new StringBuilder();
			Field(head, boundary, "key", token);
			Field(head, boundary, "act", act);
			if (file != null)
			{
				// името на файла идва от Windows и може да съдържа кавички - затова в частта на файла е само "document" + разширение
				Field(head, boundary, "filename", fileName);
				head.Append("--").Append(boundary).Append(Crlf)
					.Append("Content-Disposition: form-data; name=\"file\"; filename=\"document").Append(SafeExt(fileName)).Append("\"")
					.Append(Crlf).Append("Content-Type: application/octet-stream").Append(Crlf).Append(Crlf);
			}
			var headBytes = new UTF8Encoding(false).GetBytes(head.ToString());
			// With a file, the CRLF ends the raw file bytes before the closing boundary; without
			// one, Field has already ended the last value with CRLF.
			var tail = Encoding.ASCII.GetBytes((file != null ? Crlf : "") + "--" + boundary + "--" + Crlf);

			var done = false;		// цялото тяло е изпратено - оттук отказът вече не спира
			try
			{
				var req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = "POST";
				req.ContentType = "multipart/form-data; boundary=" + boundary;
				req.UserAgent = "JalnoZo/" + BuildInfo.Version;
				req.Timeout = timeout;
				req.ReadWriteTimeout = WriteTimeout;			// пълен предел за запис в сокет (иначе е 5 минути)
				req.AllowAutoRedirect = false;		// прокси страница отговаря с 302, не с грешка
				req.KeepAlive = false;				// нито остава отворена връзка, нито се пробва stale keep-alive
				req.AllowWriteStreamBuffering = false;	// иначе .NET прочита целия файл наведнъж и прогресът стои на 0%
				req.ServicePoint.Expect100Continue = false;	// иначе се чака 100-Continue от сървъра
				if (req.Proxy != null) req.Proxy.Credentials = CredentialCache.DefaultCredentials;
				// Streaming without buffering needs the exact total, so the file stream must be
				// seekable and positioned at its start, or the bytes written will not match this
				// length.
				req.ContentLength = headBytes.Length + (file != null ? file.Length : 0) + tail.Length;

				if (cancel != null) lock (gate) { current = req; currentCancel = cancel; canAbort = true; }
				using (var rq = req.GetRequestStream())
				{
					rq.Write(headBytes, 0, headBytes.Length);
					if (file != null)
					{
						var buf = new byte[64 * 1024];
						long sent = 0;
						int n;
						var lastPct = -1;
						while ((n = file.Read(buf, 0, buf.Length)) > 0)
						{
							// The check runs before each chunk, and the throw lands in the general
							// catch with done still false, giving NotSent with Aborted.
							if (cancel != null && cancel()) throw new OperationCanceledException();
							rq.Write(buf, 0, n);
							sent += n;
							// For example, 5 MB sent of a 10 MB file gives 50. Math.Max avoids
							// division by zero for an empty file. Values stay below 100 until the
							// body is done and are reported only when they change.
							var pct = (int)(sent * 100 / Math.Max(1, file.Length));
							if (progress != null && pct != lastPct && pct < 100) progress(lastPct = pct);
						}
					}
					// Sharing the lock with Abort makes the last cancel check and clearing
					// canAbort atomic, so an upload is either cancelled here or can no longer be
					// aborted. For getInfo, canAbort stays set while it waits for the reply.
					lock (gate)
					{
						if (cancel != null && cancel()) throw new OperationCanceledException();
						if (file != null) canAbort = false;
					}
					if (progress != null) progress(100);
					rq.Write(tail, 0, tail.Length);
					done = true;
				}

				using (var resp = (HttpWebResponse)req.GetResponse())
					return Parse((int)resp.StatusCode, Read(resp));
			}
			catch (WebException e)
			{
				// Error statuses such as 413 or 500 still carry a body, which is parsed like a
				// normal reply; if that fails, the failure is classified below.
				var resp = e.Response as HttpWebResponse;
				if (resp != null)
				{
					try { using (resp) return Parse((int)resp.StatusCode, Read(resp)); } catch {}
				}
				if (Cancelled(file, done, cancel)) return new ApiAnswer { Result = ApiResult.NotSent, Aborted = true };
				// For example, a timeout while waiting after the whole body went out gives
				// SendError, but a ConnectFailure gives NotSent.
				return new ApiAnswer { Result = (done && !NeverConnected(e.Status)) ? ApiResult.SendError : ApiResult.NotSent,
					Message = e.Message, Tech = e.Status + (e.InnerException != null ? ", " + e.InnerException.Message : "") };
			}
			catch (Exception e)
			{
				if (Cancelled(file, done, cancel)) return new ApiAnswer { Result = ApiResult.NotSent, Aborted = true };
				return new ApiAnswer { Result = done ? ApiResult.SendError : ApiResult.NotSent, Message = e.Message };
			}
			finally { if (cancel != null) lock (gate) { current = null; currentCancel = null; } }
		}

		static bool Cancelled(Stream file, bool bodyDone, Func<bool> cancel)
		{
			// Once an upload body is fully sent, cancellation no longer counts, but for getInfo it
			// still does.
			return (cancel != null) && !(bodyDone && file != null) && cancel();
		}

		// разширението остава само ако е от букви, цифри и точки, иначе се губи
		static string SafeExt(string name)
		{
			// "invoice.pdf" keeps ".pdf", while an extension containing a quote or a non-Latin
			// letter becomes empty.
			var ext = Path.GetExtension(name ?? "");
			foreach (var c in ext) if (!(c == '.' || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))) return "";
			return ext;
		}

		static void Field(StringBuilder b, string boundary, string name, string value)
		{
			b.Append("--").Append(boundary).Append("\r\n")
				.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"\r\n\r\n")
				.Append(value).Append("\r\n");
		}
		// връзка със сървъра изобщо не е осъществена
		static bool NeverConnected(WebExceptionStatus s)
		{
			return s == WebExceptionStatus.NameResolutionFailure
				|| s == WebExceptionStatus.ProxyNameResolutionFailure
				|| s == WebExceptionStatus.ConnectFailure
				|| s == WebExceptionStatus.TrustFailure
				|| s == WebExceptionStatus.SecureChannelFailure;
		}
		static string Read(HttpWebResponse rs)
		{
			using (var r = new StreamReader(rs.GetResponseStream(), Encoding.UTF8))
			{
				var buf = new char[64 * 1024];
				// Reads at most 64K characters, so a longer reply is cut off and may no longer
				// parse as JSON.
				var n = r.ReadBlock(buf, 0, buf.Length);
				return new string(buf, 0, n);
			}
		}

		// {"error":"0"} / {"error":"1","message":"..."} / 413 HTML
		static ApiAnswer Parse(int http, string body)
		{
			var j = Json(body);
			object ev;
			int code;
			// A missing, null or non-integer "error" value counts as a reply without JSON.
			if (j == null || !j.TryGetValue("error", out ev) || ev == null || !int.TryParse(ev.ToString(), out code))
			{
				// 413 идва без JSON; всичко друго без JSON е неясно
				if (http == 413) return new ApiAnswer { Result = ApiResult.Refused, Code = http, Message = "Файлът е твърде голям" };
				return new ApiAnswer { Result = ApiResult.Unclear, Code = http, Message = "HTTP " + http + (body.Trim()=="" ? ", празен отговор" : ""),
					Tech = body.Length > 300 ? body.Substring(0, 300).Replace("\n", " ").Replace("\r", "") : body.Trim() };
			}
			// For a refusal, Code holds the service's error number, not the HTTP status.
			if (code != 0) return new ApiAnswer { Result = ApiResult.Refused, Code = code, Message = Str(j, "message") };

			return new ApiAnswer {
				Result = ApiResult.Ok,
				MaxFile = Bytes(Str(j, "upload_max_filesize")),
				MaxPost = Bytes(Str(j, "post_max_size"))
			};
		}

		static Dictionary<string, object> Json(string s)
		{
			s = s.Trim(new[] { '\uFEFF', ' ', '\r', '\n', '\t' });
			// пред JSON-а може да има друг текст - пробва се и от последното {"error"
			var cut = s.LastIndexOf("{\"error\"", StringComparison.Ordinal);
			// The whole text is tried first, then the text from the last {"error" when something
			// comes before it, such as a warning printed ahead of the JSON.
			foreach (var t in new[] { s, cut > 0 ? s.Substring(cut) : null })
			{
				if (t == null || t.Length == 0 || t[0] != '{') continue;
				try
				{
					var d = new JavaScriptSerializer().DeserializeObject(t) as Dictionary<string, object>;
					if (d != null) return d;
				}
				catch { }
			}
			return null;
		}
		static string Str(Dictionary<string, object> j, string k)
		{
			object v; return j.TryGetValue(k, out v) && v != null ? v.ToString() : "";
		}

		// "10M" -> байтове
		public static long Bytes(string s)
		{
			s = (s ?? "").Trim().ToUpperInvariant();
			if (s == "") return 0;
			// Case is ignored: "10M" gives 10 × 1048576 = 10485760 and "8k" gives 8192. Empty,
			// unparsable or non-positive values give 0.
			long mul = s.EndsWith("G") ? 1L << 30 : s.EndsWith("M") ? 1L << 20 : s.EndsWith("K") ? 1L << 10 : 1;
			long n; return (long.TryParse(s.TrimEnd('G','M','K',' '), out n) && n > 0) ? n * mul : 0;
		}
	}
}
