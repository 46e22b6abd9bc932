/*
 * Sends HTTP requests through a few helpers that all route into RequestResult, which picks one of
 * two transports: HttpWebRequest, or HttpClient sent through a SOCKS or HTTP proxy. Both
 * transports share the instance's CookieContainer, so cookies from one response go out with later
 * requests. Both also parse raw Set-Cookie headers into that container through handleCookieLose.
 * Automatic redirects are off, and a 302 is followed by hand as a recursive GET. Each call returns
 * a WebResult holding a status, text or bytes, or exception text; exceptions raised inside a
 * transport are caught and logged through Global.postRunLog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Common
{
	public class HttpClass : IDisposable
	{
		/// <summary>
		/// Header names used as keys when the helpers add defaults. The ContainsKey checks are
		/// case-sensitive under the default comparer, so a caller's "content-type" entry does not
		/// stop "Content-Type" from being added too.
		/// </summary>
		public static string CONTENT_TYPE = "Content-Type";

		public static string ACCEPT = "Accept";

		public static string REFERER = "Referer";

		public static string ACCEPT_LANGUAGE = "Accept-Language";

		/// <summary>
		/// One container shared by every request on this instance; it can be replaced through the
		/// constructor or setCookieContainer.
		/// </summary>
		private CookieContainer cookieContainer = new CookieContainer();

		private readonly string BROWSE_USER_AGENT = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:55.0) Gecko/20100101 Firefox/55.0";

		public CookieContainer getCookieContainer()
		{
			return cookieContainer;
		}

		public void setCookieContainer(CookieContainer cookieContainer)
		{
			this.cookieContainer = cookieContainer;
		}

		/// <summary>
		/// Runs on every construction and changes the connection limit for the whole process, not
		/// just this instance.
		/// </summary>
		public HttpClass(CookieContainer cookieContainer = null)
		{
			if (cookieContainer != null)
			{
				this.cookieContainer = cookieContainer;
			}
			ServicePointManager.DefaultConnectionLimit = 200;
		}

		/// <summary>
		/// Accepts a certificate with no errors. Otherwise it accepts only a host-name mismatch on
		/// an HttpWebRequest whose host is Global.STEAM_SERVER_IP, which is the case
		/// RequestResult_http creates when it swaps steamcommunity.com for that address.
		/// </summary>
		private static bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
		{
			if (error == SslPolicyErrors.None)
			{
				return true;
			}
			HttpWebRequest request = sender as HttpWebRequest;
			return error == SslPolicyErrors.RemoteCertificateNameMismatch
				&& request != null
				&& !string.IsNullOrEmpty(Global.STEAM_SERVER_IP)
				&& request.RequestUri.Host == Global.STEAM_SERVER_IP;
		}

		/// <summary>
		/// The defaults are added to the caller's own dictionary, so a dictionary reused after this
		/// call still holds them.
		/// </summary>
		public WebResult Request_Json(string url, string postJson, Dictionary<string, string> extendsHeader = null)
		{
			if (extendsHeader == null)
			{
				extendsHeader = new Dictionary<string, string>();
			}
			if (!extendsHeader.ContainsKey(ACCEPT))
			{
				extendsHeader.Add(ACCEPT, "application/json, text/javascript;q=0.9, */*;q=0.5");
			}
			if (!extendsHeader.ContainsKey(CONTENT_TYPE))
			{
				extendsHeader.Add(CONTENT_TYPE, "application/json");
			}
			return RequestResult(url, "POST", postJson, extendsHeader);
		}

		public WebResult Request_Get(string url, Dictionary<string, string> extendsHeader = null)
		{
			return RequestResult(url, "GET", "", extendsHeader);
		}

		/// <summary>
		/// The body comes back as bytes in WebResult.stream instead of as text.
		/// </summary>
		public WebResult Request_Get_Stream(string url, Dictionary<string, string> extendsHeader = null)
		{
			return RequestResult(url, "GET", "", extendsHeader, HttpResType.Stream);
		}

		public WebResult Request_Post_String(string url, string param, Dictionary<string, string> extendsHeader = null)
		{
			if (extendsHeader == null)
			{
				extendsHeader = new Dictionary<string, string>();
			}
			if (!extendsHeader.ContainsKey(CONTENT_TYPE))
			{
				extendsHeader.Add(CONTENT_TYPE, "application/x-www-form-urlencoded; charset=UTF-8");
			}
			return RequestResult(url, "POST", param, extendsHeader);
		}

		public WebResult Request_NV(string url, string method, NameValueCollection data = null, Dictionary<string, string> extendsHeader = null)
		{
			// Builds "k=v&k2=v2" with both sides URL-encoded; for example, key "q" with value "a
			// b" becomes "q=a+b". When data is null, param stays null and the transports send no
			// body or query.
			string param = (data != null) ? string.Join("&", Array.ConvertAll(data.AllKeys, (string key) => $"{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(data[key])}")) : null;
			// Only POST gets a default form content type; other methods pass the caller's headers
			// through unchanged.
			if (method.ToUpper().Equals("POST"))
			{
				if (extendsHeader == null)
				{
					extendsHeader = new Dictionary<string, string>();
				}
				if (!extendsHeader.ContainsKey(CONTENT_TYPE))
				{
					extendsHeader.Add(CONTENT_TYPE, "application/x-www-form-urlencoded; charset=UTF-8");
				}
			}
			return RequestResult(url, method, param, extendsHeader);
		}

		public WebResult RequestResult(string url, string method, string param = "", Dictionary<string, string> headers = null, HttpResType resType = HttpResType.Content)
		{
			// Uses the proxy transport only for steamcommunity.com URLs, and only while the proxy
			// flag is set and a proxy address is configured.
			if (url.StartsWith("https://steamcommunity.com") && Global.AUTO_EVSANO_PROXY && !string.IsNullOrEmpty(Global.sock_proxy_ip))
			{
				return RequestResult_sock(url, method, param, headers, resType);
			}
			return RequestResult_http(url, method, param, headers, resType);
		}

		public WebResult RequestResult_http(string url, string method, string param = "", Dictionary<string, string> headers = null, HttpResType resType = HttpResType.Content)
		{
			WebResult webResult = new WebResult();
			try
			{
				if (url.StartsWith("https"))
				{
					// Removing before adding keeps a single registration however many requests
					// run; this callback and SecurityProtocol apply to the whole process.
					ServicePointManager.ServerCertificateValidationCallback -= RemoteCertificateValidate;
					ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				}
				bool isGet = method.ToUpper().Equals("GET");
				if (isGet && !string.IsNullOrEmpty(param))
				{
					url = url + (url.Contains("?") ? "&" : "?") + param;
				}
				// When steamcommunity.com cannot be reached, the request goes to the configured
				// address, and the Host override below keeps the original name in the request.
				if (url.StartsWith("https://steamcommunity.com/") && !Global.can_req_steam)
				{
					url = url.Replace("steamcommunity.com", Global.STEAM_SERVER_IP);
				}
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.AllowAutoRedirect = false;
				httpWebRequest.Method = method;
				httpWebRequest.KeepAlive = false;
				httpWebRequest.UserAgent = BROWSE_USER_AGENT;
				if (url.StartsWith($"https://{Global.STEAM_SERVER_IP}/"))
				{
					httpWebRequest.Host = "steamcommunity.com";
				}
				if (headers != null)
				{
					foreach (KeyValuePair<string, string> header in headers)
					{
						// Content-Type, Accept and Referer have to be set through properties. Any
						// other header that WebHeaderCollection treats as restricted is skipped
						// rather than added.
						if (header.Key.ToLower().Equals("content-type"))
						{
							httpWebRequest.ContentType = header.Value;
						}
						else if (header.Key.ToLower().Equals("accept"))
						{
							httpWebRequest.Accept = header.Value;
						}
						else if (header.Key.ToLower().Equals("referer"))
						{
							httpWebRequest.Referer = header.Value;
						}
						else if (!WebHeaderCollection.IsRestricted(header.Key))
						{
							httpWebRequest.Headers.Add(header.Key, header.Value);
						}
					}
				}
				// Outside debug mode the system proxy is bypassed; in debug mode the default proxy
				// stays in place.
				if (!Global.IS_DEBUG)
				{
					httpWebRequest.Proxy = null;
				}
				// Timeouts are in milliseconds: 30 s to connect and respond, and 30 s for each
				// stream read or write.
				httpWebRequest.Timeout = 30000;
				httpWebRequest.ReadWriteTimeout = 30000;
				httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
				httpWebRequest.CookieContainer = cookieContainer;
				// ContentLength has to be set before GetRequestStream opens the body.
				if (!isGet && !string.IsNullOrEmpty(param))
				{
					byte[] bytes = Encoding.UTF8.GetBytes(param);
					httpWebRequest.ContentLength = bytes.Length;
					using (Stream stream = httpWebRequest.GetRequestStream())
					{
						stream.Write(bytes, 0, bytes.Length);
						stream.Close();
					}
				}
				HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
				// Cookies are copied into the container from the raw header, in addition to what
				// HttpWebRequest stores itself. Because url may already point at the server
				// address, cookies without a Domain are stored under that host.
				if (httpWebResponse.Headers["Set-Cookie"] != null)
				{
					handleCookieLose(cookieContainer, httpWebResponse.Headers["Set-Cookie"], url);
				}
				// Only a 200 fills status and body. Any other status that GetResponse returns
				// without throwing, such as 204 or 301, returns the WebResult untouched.
				if (httpWebResponse.StatusCode == HttpStatusCode.OK)
				{
					webResult.status = (int)httpWebResponse.StatusCode;
					if (resType == HttpResType.Stream)
					{
						webResult.stream = FetchResponseToStream(httpWebResponse);
					}
					else
					{
						webResult.content = FetchResponseBody(httpWebResponse);
					}
				}
				else if (httpWebResponse.StatusCode == HttpStatusCode.Found)
				{
					// The redirect is followed as a bare GET, with no body or custom headers;
					// cookies still flow through the shared container.
					webResult = RequestResult_http(httpWebResponse.Headers["Location"].ToString(), "GET", null, null, resType);
				}
				httpWebResponse.Close();
			}
			catch (WebException ex)
			{
				// Error statuses such as 404 or 500 arrive here, and their status and body are
				// recorded like a normal reply.
				if (ex.Response != null)
				{
					webResult.status = (int)((HttpWebResponse)ex.Response).StatusCode;
					webResult.content = FetchResponseBody((HttpWebResponse)ex.Response);
				}
				else
				{
					webResult.exContent = ex.Message + ex.StackTrace;
				}
				Global.postRunLog(string.IsNullOrEmpty(webResult.content) ? webResult.exContent : webResult.content);
			}
			catch (Exception ex2)
			{
				// -1 marks a failure that produced no HTTP status.
				webResult.status = -1;
				webResult.exContent = ex2.Message + ex2.StackTrace;
				Global.postRunLog(webResult.exContent);
			}
			return webResult;
		}

		public WebResult RequestResult_sock(string url, string method, string param = "", Dictionary<string, string> headers = null, HttpResType resType = HttpResType.Content)
		{
			// Builds the proxy settings from Global values for the overload below.
			ProxyEntity proxyEn = new ProxyEntity
			{
				proxy_ip = Global.sock_proxy_ip,
				proxy_port = Global.sock_proxy_port,
				proxy_name = Global.sock_proxy_name,
				proxy_pwd = Global.sock_proxy_pwd,
				proxy_type = Global.PROXY_TYPE
			};
			return RequestResult_sock(url, method, param, proxyEn, headers, resType);
		}

		public WebResult RequestResult_sock(string url, string method, string param = "", ProxyEntity proxyEn = null, Dictionary<string, string> headers = null, HttpResType resType = HttpResType.Content)
		{
			WebResult webResult = new WebResult();
			HttpResponseMessage httpResponseMessage = null;
			HttpClient httpClient = null;
			HttpClientHandler httpClientHandler = null;
			HttpContent httpContent = null;
			HttpToSocks5Proxy httpToSocks5Proxy = null;
			try
			{
				bool isGet = method.ToUpper().Equals("GET");
				if (isGet && !string.IsNullOrEmpty(param))
				{
					url = url + (url.Contains("?") ? "&" : "?") + param;
				}
				httpClientHandler = new HttpClientHandler();
				if (proxyEn != null)
				{
					// "socks" in any letter case selects the SOCKS5 adapter; any other type is
					// used as an HTTP proxy, with credentials taken from Global rather than from
					// proxyEn.
					if (proxyEn.proxy_type.ToUpper().Equals("SOCKS"))
					{
						httpToSocks5Proxy = new HttpToSocks5Proxy(proxyEn.proxy_ip, proxyEn.proxy_port, proxyEn.proxy_name, proxyEn.proxy_pwd);
						httpClientHandler.Proxy = httpToSocks5Proxy;
					}
					else
					{
						WebProxy webProxy = new WebProxy();
						Uri uri = new Uri("http://" + proxyEn.proxy_ip + ":" + proxyEn.proxy_port);
						webProxy.Address = uri;
						webProxy.Credentials = new NetworkCredential(Global.sock_proxy_name, Global.sock_proxy_pwd);
						httpClientHandler.Proxy = webProxy;
					}
					httpClientHandler.UseProxy = true;
				}
				httpClientHandler.CookieContainer = cookieContainer;
				httpClientHandler.AllowAutoRedirect = false;
				httpClientHandler.UseCookies = true;
				httpClient = new HttpClient(httpClientHandler, true);
				if (headers != null)
				{
					foreach (KeyValuePair<string, string> header in headers)
					{
						// A request body is built only from a Content-Type header, so a POST sent
						// without that header has no body.
						if (header.Key.ToLower().Equals("content-type"))
						{
							if (header.Value.ToLower().StartsWith("application/json"))
							{
								httpContent = new StringContent(param, Encoding.UTF8, "application/json");
							}
							else if (header.Value.ToLower().StartsWith("application/x-www-form-urlencoded"))
							{
								try
								{
									List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
									// Decodes the form and re-encodes it: "a=1&b=x%20y" becomes
									// (a,"1"),(b,"x y") and is sent as "a=1&b=x+y". A pair with no
									// '=' makes keyValue[1] throw, and the raw string is sent
									// instead.
									foreach (string pair in param.Split('&'))
									{
										string[] keyValue = pair.Split(new char[] { '=' }, 2);
										string key = HttpUtility.UrlDecode(keyValue[0]);
										string value = HttpUtility.UrlDecode(keyValue[1]);
										fields.Add(new KeyValuePair<string, string>(key, value));
									}
									httpContent = new FormUrlEncodedContent(fields);
								}
								catch
								{
									httpContent = new StringContent(param, Encoding.UTF8, "application/x-www-form-urlencoded");
								}
							}
							else
							{
								// Keeps only the media type before any ';'; for example,
								// "text/plain; charset=x" becomes "text/plain".
								httpContent = new StringContent(param, Encoding.UTF8, header.Value.Split(';')[0].Trim());
							}
							// Overwrites any charset so the body is always labelled UTF-8.
							httpContent.Headers.ContentType.CharSet = "UTF-8";
						}
						else
						{
							// DefaultRequestHeaders.Add validates names and values. A header it
							// rejects throws, and the request ends in the catch below with status
							// -1.
							httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
						}
					}
				}
				httpClient.Timeout = TimeSpan.FromMilliseconds(30000.0);
				// .Result blocks until the reply arrives; GET requests never carry the body built
				// above.
				httpResponseMessage = httpClient.SendAsync(new HttpRequestMessage(new HttpMethod(method.ToUpper()), url) { Content = isGet ? null : httpContent }).Result;
				if (httpResponseMessage.Headers.Contains("Set-Cookie"))
				{
					// Several Set-Cookie values are joined with commas, the separator
					// handleCookieLose splits on; the joined text is also returned in
					// WebResult.header.
					string setCookie = string.Join(",", httpResponseMessage.Headers.GetValues("Set-Cookie").ToArray());
					handleCookieLose(cookieContainer, setCookie, url);
					webResult.header = setCookie;
				}
				if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
				{
					webResult.status = (int)httpResponseMessage.StatusCode;
					if (resType == HttpResType.Stream)
					{
						webResult.stream = httpResponseMessage.Content.ReadAsByteArrayAsync().Result;
					}
					else
					{
						webResult.content = httpResponseMessage.Content.ReadAsStringAsync().Result;
					}
				}
				else if (httpResponseMessage.StatusCode == HttpStatusCode.Found)
				{
					// A 302 without a Location header returns the WebResult untouched.
					if (httpResponseMessage.Headers.Contains("Location"))
					{
						string location = httpResponseMessage.Headers.GetValues("Location").ToArray()[0];
						webResult = RequestResult_sock(location, "GET", null, proxyEn, null, resType);
					}
				}
				else
				{
					// HttpClient does not throw on error statuses, so their status and body are
					// recorded here.
					webResult.status = (int)httpResponseMessage.StatusCode;
					webResult.content = httpResponseMessage.Content.ReadAsStringAsync().Result;
				}
			}
			catch (Exception ex)
			{
				webResult.status = -1;
				webResult.exContent = ex.Message + ex.StackTrace;
				Global.postRunLog(webResult.exContent);
			}
			finally
			{
				// Every object is created inside the try, so any of them can still be null here
				// when an early step failed.
				httpClientHandler?.Dispose();
				httpContent?.Dispose();
				httpResponseMessage?.Dispose();
				httpClient?.Dispose();
				httpToSocks5Proxy?.Dispose();
			}
			return webResult;
		}

		/// <summary>
		/// Copies the response in 1024-byte reads until Read returns 0, then returns all the bytes;
		/// a null response gives null.
		/// </summary>
		public byte[] FetchResponseToStream(HttpWebResponse response)
		{
			if (response != null)
			{
				using (Stream stream = response.GetResponseStream())
				{
					int bufferSize = 1024;
					int bytesRead = 0;
					MemoryStream memoryStream = new MemoryStream();
					byte[] buffer = new byte[bufferSize];
					do
					{
						buffer = new byte[bufferSize];
						bytesRead = stream.Read(buffer, 0, bufferSize);
						memoryStream.Write(buffer, 0, bytesRead);
					}
					while (bytesRead > 0);
					return memoryStream.ToArray();
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the whole body as text; StreamReader uses UTF-8 unless a byte-order mark says
		/// otherwise. A null response gives an empty string.
		/// </summary>
		public string FetchResponseBody(HttpWebResponse response)
		{
			if (response != null)
			{
				using (Stream responseStream = response.GetResponseStream())
				{
					using (StreamReader streamReader = new StreamReader(responseStream))
					{
						return streamReader.ReadToEnd();
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Expires values are removed first because they contain a comma that would split the list.
		/// "a=1; Path=/x; Expires=..., ...; HttpOnly" becomes "a=1; Path=/x; HttpOnly;", giving
		/// name a, value 1 and path /x. A part without exactly one '=' is skipped; if that part is
		/// the first one, no cookie is added.
		/// </summary>
		private void handleCookieLose(CookieContainer cookieContainer, string cookieString, string url)
		{
			cookieString += ";";
			cookieString = Regex.Replace(cookieString, "[e|E]xpires=.*?;", "");
			foreach (string cookieText in cookieString.Split(new string[1] { "," }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = cookieText.Split(new string[1] { ";" }, StringSplitOptions.RemoveEmptyEntries);
				string name = "";
				string value = "";
				string path = "";
				string domain = "";
				for (int j = 0; j < parts.Length; j++)
				{
					if (parts[j].Split('=').Length != 2)
					{
						continue;
					}
					if (j == 0)
					{
						name = parts[0].Split('=')[0];
						value = parts[0].Split('=')[1];
					}
					else if (parts[j].Split('=')[0].Trim().ToLower().Equals("domain"))
					{
						domain = parts[j].Split('=')[1];
					}
					else if (parts[j].Split('=')[0].Trim().ToLower().Equals("path"))
					{
						path = parts[j].Split('=')[1];
					}
				}
				if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
				{
					Uri uri = new Uri(url);
					// Missing Domain and Path default to the request's host and "/".
					if (string.IsNullOrEmpty(domain))
					{
						domain = uri.DnsSafeHost;
					}
					if (string.IsNullOrEmpty(path))
					{
						path = "/";
					}
					Cookie cookie = new Cookie(name, value, path, domain);
					cookieContainer.Add(cookie);
				}
			}
		}

		/// <summary>
		/// Holds nothing to release; each request disposes its own transport objects.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
