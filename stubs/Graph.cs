// Stand-in for Microsoft Graph, the SDK and the service: a sharing link names a file of the site's App_Data/Drive.
using Azure.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public class DriveItem
    {
        public string Name { get; set; }
        public string ETag { get; set; }
    }

    // The client stands in for its authentication and HTTP providers too.
    public class GraphServiceClient
    {
        /// <summary>
        /// Requests go to DriveHandler inside this process and never over the network, as they
        /// would with the SDK.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new DriveHandler());
        private readonly TokenCredential credential;
        private readonly string[] scopes;

        public GraphServiceClient(TokenCredential credential, IEnumerable<string> scopes)
        {
            this.credential = credential;
            this.scopes = scopes.ToArray();
        }

        public string BaseUrl { get { return "https://graph.microsoft.com/v1.0"; } }

        public GraphServiceClient AuthenticationProvider { get { return this; } }

        public GraphServiceClient HttpProvider { get { return this; } }

        public RequestBuilder Shares { get { return new RequestBuilder(this, BaseUrl + "/shares"); } }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            AccessToken token = await credential.GetTokenAsync(new TokenRequestContext(scopes), CancellationToken.None);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return client.SendAsync(request);
        }
    }

    public class RequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        public RequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public RequestBuilder this[string id] { get { return new RequestBuilder(client, url + "/" + id); } }

        public RequestBuilder DriveItem { get { return new RequestBuilder(client, url + "/driveItem"); } }

        public RequestBuilder Content { get { return new RequestBuilder(client, url + "/content"); } }

        public RequestBuilder Request()
        {
            return this;
        }

        public Task<DriveItem> GetAsync()
        {
            return SendAsync<DriveItem>(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public Task<T> PutAsync<T>(Stream content)
        {
            return SendAsync<T>(new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(content) });
        }

        private async Task<T> SendAsync<T>(HttpRequestMessage request)
        {
            await client.AuthenticateRequestAsync(request);
            HttpResponseMessage response = await client.SendAsync(request);
            // A failed status throws HttpRequestException here, unlike the Graph SDK, which throws
            // ServiceException.
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
        }
    }

    // The service's routes: GET /shares/{id}/driveItem, GET and PUT /shares/{id}/driveItem/content.
    public class DriveHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Any Bearer token is accepted without validation, unlike the real service.
            if (request.Headers.Authorization?.Scheme != "Bearer")
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            Match route = Regex.Match(request.RequestUri.AbsolutePath, "^/v1.0/shares/u!([^/]+)/driveItem(/content)?$", RegexOptions.IgnoreCase);
            string id = route.Groups[1].Value.Replace('_', '/').Replace('-', '+');
            string sharingUrl = Encoding.UTF8.GetString(Convert.FromBase64String(id + new string('=', (4 - id.Length % 4) % 4)));
            // Only the last path segment of the decoded link counts, so links that differ only
            // earlier in the path name the same file.
            string name = sharingUrl.Substring(sharingUrl.LastIndexOf('/') + 1);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Drive", name);
            if (!route.Success || !File.Exists(path))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            bool content = route.Groups[2].Success;
            if (content && request.Method == HttpMethod.Put)
            {
                File.WriteAllBytes(path, await request.Content.ReadAsByteArrayAsync());
            }
            else if (content)
            {
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(path)) };
            }
            // The ETag depends on the file name alone and stays at version 1 after a PUT, whereas
            // the real service changes an item's eTag when its content changes.
            Guid guid = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name)));
            string json = JsonSerializer.Serialize(new DriveItem { Name = name, ETag = "\"{" + guid.ToString().ToUpperInvariant() + "},1\"" });
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }
    }
}
