// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECHttp: one HttpClient linked to a
// base address, default headers, url-encoded forms, and what the last call came to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        private readonly HttpClientHandler handler;
        private HttpClient client;

        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;

        public SOLNOTECHttp(bool useProxy, bool followRedirects)
        {
            handler = new HttpClientHandler { UseProxy = useProxy, AllowAutoRedirect = followRedirects };
        }

        /// <summary>Paths given later resolve against baseUrl: "/api/x" from its host, "x" below it.</summary>
        public void Link(string baseUrl, int timeoutSeconds, string accept)
        {
            onConsole?.Invoke("http link " + baseUrl);
            client?.Dispose();
            client = new HttpClient(handler, false) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            AddDefaultHeader("Accept", accept);
        }

        public void ClearDefaultHeaders()
        {
            client.DefaultRequestHeaders.Clear();
        }

        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        }

        /// <summary>Name, value, name, value ... as an application/x-www-form-urlencoded body.</summary>
        public static string form(params string[] fields)
        {
            return string.Join("&", Enumerable.Range(0, fields.Length / 2)
                .Select(i => Uri.EscapeDataString(fields[2 * i]) + "=" + Uri.EscapeDataString(fields[2 * i + 1] ?? string.Empty)));
        }

        public string postString(string path, string body, Dictionary<string, string> headers, string contentType)
        {
            return send(delegate
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, contentType) };
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                return request;
            }, 1);
        }

        /// <summary>tries: attempts while no server answers.</summary>
        public string getString(string path, int tries)
        {
            return send(delegate { return new HttpRequestMessage(HttpMethod.Get, path); }, tries);
        }

        private string send(Func<HttpRequestMessage> request, int tries)
        {
            Answered = false;
            Succeeded = false;
            NoAnswerReason = string.Empty;
            for (int i = 0; i < Math.Max(1, tries); i++)
            {
                try
                {
                    using (HttpResponseMessage response = client.Send(request()))
                    {
                        Answered = true;
                        Succeeded = response.IsSuccessStatusCode;
                        return response.Content.ReadAsStringAsync().Result;
                    }
                }
                catch (Exception ex)
                {
                    NoAnswerReason = (ex.InnerException ?? ex).Message;
                    onConsole?.Invoke("http: " + NoAnswerReason);
                }
            }
            return string.Empty;
        }

        public void Dispose()
        {
            client?.Dispose();
            handler.Dispose();
        }
    }
}
