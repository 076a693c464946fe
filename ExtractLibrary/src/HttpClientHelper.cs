using System;
using System.Net;
using System.Net.Http;

namespace ExtractLibrary
{
    /// <summary>
    /// One instance per login: its cookie container carries the session from the login POST to the
    /// downloads.
    /// </summary>
    public class HttpClientHelper
    {
        public HttpClient _client;
        private readonly HttpClientHandler _handler;

        public bool IsLoggedIn { get; private set; } = false;

        public HttpClientHelper()
        {
            // This setting is process-wide, not per client.
            ServicePointManager.DefaultConnectionLimit = 20;
            _handler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = new CookieContainer()
            };

            _client = new HttpClient(_handler);
            // The 120-second timeout covers the whole request, including reading the body.
            _client.Timeout = TimeSpan.FromSeconds(120);
        }

        public void SetDefaultHeaders()
        {
            // ParseAdd appends, so calling this twice adds the product token twice.
            _client.DefaultRequestHeaders.UserAgent.ParseAdd("MyDownloader/1.0");
        }

        public void SetLoginStatus(bool success)
        {
            IsLoggedIn = success;
        }

        public CookieContainer GetCookies()
        {
            return _handler.CookieContainer;
        }
    }
}
