// Stand-in of Unity's UnityEngine.Networking (UnityWebRequest and its handlers), WWWForm and Hash128:
// real HTTP through HttpClient on a background task; file:// URLs read the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly StringBuilder body = new StringBuilder();

        public byte[] data => Encoding.UTF8.GetBytes(this.body.ToString());

        public void AddField(string fieldName, string value)
        {
            if (this.body.Length > 0) this.body.Append('&');
            this.body.Append(WebUtility.UrlEncode(fieldName)).Append('=').Append(WebUtility.UrlEncode(value));
        }
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        private ulong u0, u1;

        public static Hash128 Parse(string hashString)
        {
            string hex = (hashString ?? "").PadRight(32, '0').Substring(0, 32);
            return new Hash128 { u0 = Convert.ToUInt64(hex.Substring(0, 16), 16), u1 = Convert.ToUInt64(hex.Substring(16), 16) };
        }

        public override string ToString() => this.u0.ToString("x16") + this.u1.ToString("x16");
        public bool Equals(Hash128 other) => this.u0 == other.u0 && this.u1 == other.u1;
        public override bool Equals(object obj) => obj is Hash128 h && this.Equals(h);
        public override int GetHashCode() => HashCode.Combine(this.u0, this.u1);
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile bool done;
        private long contentLength, received;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool isDone => this.done;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref this.received);

        public float downloadProgress
        {
            get
            {
                if (this.done) return 1f;
                long total = Interlocked.Read(ref this.contentLength);
                return total > 0 ? (float)Interlocked.Read(ref this.received) / total : 0f;
            }
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" },
            downloadHandler = new DownloadHandlerBuffer()
        };

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (IMultipartFormSection section in multipartFormSections)
            {
                var part = new ByteArrayContent(section.sectionData);
                if (section.contentType != null) part.Headers.ContentType = MediaTypeHeaderValue.Parse(section.contentType);
                if (section.fileName != null) form.Add(part, section.sectionName, section.fileName);
                else form.Add(part, section.sectionName);
            }
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(form.ReadAsByteArrayAsync().Result) { contentType = form.Headers.ContentType.ToString() },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        /// <summary>
        /// Any header is stored here, even after the request has been sent. Unity throws once the
        /// request has been sent and its headers can no longer change.
        /// </summary>
        public void SetRequestHeader(string name, string value) => this.headers[name] = value;

        /// <summary>
        /// Each call starts another background transfer on the same object. Unity throws if a
        /// request is sent a second time.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Task.Run(this.Run);
            return new UnityWebRequestAsyncOperation(this);
        }

        private async Task Run()
        {
            try
            {
                var uri = new Uri(this.url);
                if (uri.IsFile)
                {
                    this.Finish(await File.ReadAllBytesAsync(uri.LocalPath, this.cancel.Token), Result.Success, null);
                    return;
                }
                using var handler = new HttpClientHandler();
                if (this.certificateHandler != null)
                    handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => this.certificateHandler.Validate(cert.RawData);
                using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                using var request = new HttpRequestMessage(new HttpMethod(this.method), uri);
                if (this.uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(this.uploadHandler.data ?? Array.Empty<byte>());
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", this.uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (KeyValuePair<string, string> header in this.headers)
                {
                    if (request.Content != null && header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, this.cancel.Token);
                Interlocked.Exchange(ref this.contentLength, response.Content.Headers.ContentLength ?? 0);
                var body = new MemoryStream();
                using (Stream stream = await response.Content.ReadAsStreamAsync(this.cancel.Token))
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, this.cancel.Token)) > 0)
                    {
                        body.Write(buffer, 0, n);
                        Interlocked.Add(ref this.received, n);
                    }
                }
                int code = (int)response.StatusCode;
                this.Finish(body.ToArray(), code >= 400 ? Result.ProtocolError : Result.Success,
                    code >= 400 ? $"HTTP/{response.Version} {code} {response.ReasonPhrase}" : null);
            }
            catch (HttpRequestException e)
            {
                this.Finish(null, Result.ConnectionError, e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                    HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                    _ => "Cannot connect to destination host"
                });
            }
            catch (OperationCanceledException)
            {
                this.Finish(null, Result.ConnectionError, "Request aborted");
            }
            catch (Exception e)
            {
                this.Finish(null, Result.ConnectionError, e.Message);
            }
        }

        private void Finish(byte[] data, Result result, string error)
        {
            if (data != null)
            {
                Interlocked.Exchange(ref this.received, data.Length);
                if (this.downloadHandler != null) this.downloadHandler.data = data;
            }
            this.result = result;
            this.error = error;
            this.done = true;
        }

        /// <summary>
        /// In this stub Dispose only cancels the transfer. Unity's Dispose also disposes the
        /// upload, download and certificate handlers by default.
        /// </summary>
        public void Dispose()
        {
            this.cancel.Cancel();
        }
    }

    /// <summary>
    /// Unity's version derives from AsyncOperation and offers isDone, progress and a completed
    /// event. This one offers only the request.
    /// </summary>
    public class UnityWebRequestAsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => this.webRequest = request;
    }

    public static class UnityWebRequestAssetBundle
    {
        /// <summary>
        /// The hash is ignored in this stub, so no bundle cache is consulted or filled. Unity uses
        /// the hash to keep and reuse cached bundles.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAssetBundle { crc = crc } };
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => this.data == null ? null : Encoding.UTF8.GetString(this.data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class DownloadHandlerAssetBundle : DownloadHandler
    {
        private AssetBundle assetBundle;
        internal uint crc;

        /// <summary>The bundle of a finished request; null when it failed or its data fails a non-zero CRC.</summary>
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            var handler = (DownloadHandlerAssetBundle)www.downloadHandler;
            if (handler.data == null) return null;
            return handler.assetBundle ??= AssetBundle.LoadFromMemory(handler.data, handler.crc);
        }
    }

    public class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] certificateData) => this.ValidateCertificate(certificateData);
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }

        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            this.sectionName = name;
            this.sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }
    }
}
