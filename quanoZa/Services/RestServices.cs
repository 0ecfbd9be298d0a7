/*
 * Client for the chat backend's HTTP API, registered with Xamarin's DependencyService. One
 * HttpClient is built in the constructor with the native handler, a JSON Accept header and
 * App.BackendURL as its base address, and it serves the auth and storage calls. Auth calls send
 * App's client and backend tokens as headers and post App.CurrentUser as JSON. Storage calls send
 * only the backend token and fetch URLs, and UploadFile and GetUrlAndDownload move the file bytes.
 * Most failures come back as null, false or an empty string, but Signup, ResetPswd and UpdatePswd
 * let network exceptions propagate.
 */
[assembly: Xamarin.Forms.Dependency(typeof(quanoZa.Services.RestServices))]

namespace quanoZa.Services
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;

    using quanoZa.Helpers;
    using quanoZa.Models;

    using ModernHttpClient;

    using Newtonsoft.Json;

    using Plugin.Connectivity;

    using Xamarin.Forms;

    public class RestServices : IRestServices
    {
        #region Fields

        private HttpClient client;

        #endregion

        #region Constructors and Destructors

        public RestServices()
        {
            this.client = new HttpClient(new NativeMessageHandler());

            this.client.DefaultRequestHeaders.Accept.Clear();
            this.client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Relative request URIs resolve against this address. A path with a leading slash
            // replaces the base's path, and one without a slash is appended after the base's last
            // slash.
            this.client.BaseAddress = new Uri(App.BackendURL);
        }

        #endregion

        #region Public Methods and Operators

        public async Task<List<ChatDomain>> GetDomains()
        {
            // Being offline returns null, the same result as an HTTP error or an exception, so
            // callers cannot tell the three cases apart.
            if (!CrossConnectivity.Current.IsConnected)
            {
                return null;
            }

            try
            {
                // This URI is absolute, built from App.BackendURL, so BaseAddress is not applied.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, App.BackendURL + "/api/auth/domains");

                request.Headers.Add("api_client", App.ApiClientToken);
                request.Headers.Add("api_auth", App.BackendToken);

                HttpResponseMessage response = await this.client.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<List<ChatDomain>>(json);
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts App.CurrentUser under its DataContract names, with DomainId taken from the chosen
        /// domain. Returns the user the server sends back, or null on a non-success status.
        /// </summary>
        public async Task<User> Signup()
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/auth/signup");

            request.Headers.Add("api_client", App.ApiClientToken);
            request.Headers.Add("api_auth", App.BackendToken);

            StringContent content = new StringContent(JsonConvert.SerializeObject(App.CurrentUser), Encoding.UTF8, "application/json");
            request.Content = content;

            HttpResponseMessage response = await this.client.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<User>(json);
            }

            return null;
        }

        public async Task<bool> ResetPswd()
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/reset");

            request.Headers.Add("api_client", App.ApiClientToken);
            request.Headers.Add("api_auth", App.BackendToken);

            StringContent content = new StringContent(JsonConvert.SerializeObject(App.CurrentUser), Encoding.UTF8, "application/json");
            request.Content = content;

            HttpResponseMessage response = await this.client.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();

                // The body is parsed and then discarded. Invalid JSON throws here, so true means
                // both a success status and a JSON body.
                JsonConvert.DeserializeObject<object>(json);

                return true;
            }

            return false;
        }

        public async Task<string> UpdatePswd(string newPswd)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/update");

            request.Headers.Add("api_client", App.ApiClientToken);
            request.Headers.Add("api_auth", App.BackendToken);

            // Sends a user holding only Id and the new password, with the current password as
            // OldPswd. App.CurrentUser.Password is left unchanged here.
            StringContent content = new StringContent(JsonConvert.SerializeObject(new
            {
                CurrentUser = new User { Id = App.CurrentUser.Id, Password = newPswd },
                OldPswd = App.CurrentUser.Password
            }), Encoding.UTF8, "application/json");
            request.Content = content;

            HttpResponseMessage response = await this.client.SendAsync(request);

            // Returns the raw response body on success and an empty string on any other status.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }

            return string.Empty;
        }

        public async Task<string> GetDownloadUrl(string id, string container, string id1, string id2)
        {
            if (!CrossConnectivity.Current.IsConnected)
            {
                return string.Empty;
            }

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "/api/storage/download");
            request.Headers.Add("api_auth", App.BackendToken);
            // Only download requests carry the app version and bundle headers.
            request.Headers.Add("appVersion", App.Version.ToString());
            request.Headers.Add("appBundle", App.Bundle);

            // A null container selects the pair form, sending id1 and id2 as headers; otherwise
            // only the container header is sent. The file name always goes in the "file" header.
            if (container == null)
            {
                request.Headers.Add("id1", id1);
                request.Headers.Add("id2", id2);
            }
            else
            {
                request.Headers.Add("container", container);
            }

            request.Headers.Add("file", id);

            return await this.SendForUrl(request);
        }

        /// <summary>
        /// Uses the same header scheme as GetDownloadUrl, without the version and bundle headers.
        /// </summary>
        public async Task<string> GetUploadUrl(string id, string container, string id1, string id2)
        {
            if (!CrossConnectivity.Current.IsConnected)
            {
                return string.Empty;
            }

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "/api/storage/upload");
            request.Headers.Add("api_auth", App.BackendToken);

            if (container == null)
            {
                request.Headers.Add("id1", id1);
                request.Headers.Add("id2", id2);
            }
            else
            {
                request.Headers.Add("container", container);
            }

            request.Headers.Add("file", id);

            return await this.SendForUrl(request);
        }

        public string UploadFile(string fileName, string url, System.IO.Stream file)
        {
            // Rewinds the stream so content that earlier code has already read is sent in full.
            file.Position = 0;

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url);
            // The URL is used exactly as given. x-ms-blob-type BlockBlob is the header Azure Blob
            // Storage requires on a Put Blob request.
            request.Headers.Add("x-ms-blob-type", "BlockBlob");

            StreamContent streamContent = new StreamContent(file);
            request.Content = streamContent;

            request.Content.Headers.ContentType = new MediaTypeHeaderValue(MimeTypes.GetMimeType(fileName));

            using HttpClient httpClient = new HttpClient(new NativeMessageHandler());
            // A separate client without the JSON default headers or base address is used and
            // disposed on return. The send blocks the calling thread until the upload ends.
            var response = httpClient.SendAsync(request).GetAwaiter().GetResult();

            if (response.IsSuccessStatusCode)
            {
                return string.Empty;
            }

            // Failure text is the status enum name plus the reason phrase; for example, a 403
            // gives "Forbidden" followed by the server's phrase.
            return response.StatusCode + " " + response.ReasonPhrase;
        }

        public async Task<string> GetUrlAndDownload(string fileName, ChatMessage msg)
        {
            string url = string.Empty;

            // Group messages ask by the thread's container. Direct messages send the current
            // user's id and the thread id as the pair.
            if (msg.IsGroupThreadMsg)
            {
                url = await this.GetDownloadUrl(fileName, msg.ThreadId, null, null);
            }
            else
            {
                url = await this.GetDownloadUrl(fileName, null, App.CurrentUser.Id, msg.ThreadId);
            }

            if (!string.IsNullOrEmpty(url))
            {
                // The download starts only when a URL came back, so an empty return means no
                // download was started.
                DependencyService.Get<IStorage>().DownloadFile(fileName, url);
            }

            return url;
        }

        #endregion

        #region Methods

        // The URL that the storage API answers, or an empty string when the request fails.
        private async Task<string> SendForUrl(HttpRequestMessage request)
        {
            // Network and other exceptions are swallowed and become the empty-string result.
            try
            {
                var r = await this.client.SendAsync(request);
                if (r.IsSuccessStatusCode)
                {
                    // Every double quote is removed, so a JSON string body holding a quoted URL
                    // comes back bare.
                    return (await r.Content.ReadAsStringAsync()).Replace("\"", "");
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        #endregion
    }
}
