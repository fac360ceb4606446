using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordeTor.Helpers;
using LordeTor.Models;
using LordeTor.Services.Models;

namespace LordeTor.Services
{
    /// <summary>
    /// Calls to the company's server at Constants.BaseApiAddress, with the login's token as Bearer.
    /// The environment variable LORDETOR_API (e.g. "http://127.0.0.1:5080") replaces scheme, host
    /// and port of that address and keeps the company's path. Callers block with .Result, even on
    /// the UI thread, so every await here leaves the caller's context.
    /// </summary>
    public class ApiServices
    {
        private static readonly HttpClient client = new HttpClient();

        private static Uri BaseUri
        {
            get
            {
                var address = new UriBuilder(Constants.BaseApiAddress);
                var api = Environment.GetEnvironmentVariable("LORDETOR_API");
                if (!string.IsNullOrEmpty(api))
                {
                    var target = new Uri(api);
                    address.Scheme = target.Scheme;
                    address.Host = target.Host;
                    address.Port = target.Port;
                }
                return address.Uri;
            }
        }

        /// <summary>
        /// The token, with its expiry stored in Settings, or null when the server refuses the login.
        /// An unreachable server throws.
        /// </summary>
        public async Task<string> LoginAsync(string username, string passwordHash)
        {
            var body = new { userName = username, password = passwordHash };
            using (var response = await SendAsync(HttpMethod.Post, "login", body, null).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var token = (string)json.GetValue("token", StringComparison.OrdinalIgnoreCase);
                var expiration = json.GetValue("expiration", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                if (expiration != null)
                {
                    Settings.AccessTokenExpirationDate = ((DateTime)expiration).ToUniversalTime();
                }
                return token;
            }
        }

        public async Task<List<MoveItem>> GetMoveListOpen(string token)
        {
            return await GetAsync<List<MoveItem>>("moves/open", token).ConfigureAwait(false) ?? new List<MoveItem>();
        }

        public async Task<List<MoveItem>> GetMoveListPrinted(string token)
        {
            return await GetAsync<List<MoveItem>>("moves/printed", token).ConfigureAwait(false) ?? new List<MoveItem>();
        }

        public async Task<MoveItem> GetMoveItemAsync(string token, Guid idMove)
        {
            return await GetAsync<MoveItem>("moves/" + idMove, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous, for the view models' constructors.
        /// </summary>
        public List<RouteItem> GetRoutes(string token)
        {
            return GetAsync<List<RouteItem>>("routes", token).GetAwaiter().GetResult() ?? new List<RouteItem>();
        }

        /// <summary>
        /// The list holding the route asked for, or an empty one.
        /// </summary>
        public async Task<List<RouteItem>> GetRoutes(string token, int idRoute)
        {
            return await GetAsync<List<RouteItem>>("routes/" + idRoute, token).ConfigureAwait(false) ?? new List<RouteItem>();
        }

        public async Task PostNewMoveAsync(MoveItem item, string token)
        {
            (await SendAsync(HttpMethod.Post, "moves", item, token).ConfigureAwait(false)).Dispose();
        }

        /// <summary>
        /// item.PIN carries the one-time PIN that authorises the close.
        /// </summary>
        public async Task<bool> CloseMoveItem(MoveItem item, string token)
        {
            using (var response = await SendAsync(HttpMethod.Post, "moves/close", item, token).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        public async Task<bool> PrintMoveItem(MoveItem item, string token)
        {
            using (var response = await SendAsync(HttpMethod.Post, "moves/print", item, token).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        public async Task TakeOverMoveItem(TakeMoveItem item, string token)
        {
            (await SendAsync(HttpMethod.Post, "moves/takeover", item, token).ConfigureAwait(false)).Dispose();
        }

        public async Task<OTcodeItem> CreateOTcode(string token)
        {
            return await ReadAsync<OTcodeItem>(HttpMethod.Post, "otcode", token).ConfigureAwait(false);
        }

        /// <summary>
        /// The server's answer; a refused barcode comes back with Success false and the reason.
        /// </summary>
        public async Task<ApiResponse> PostBarcodeAsync(BarcodeReaded item, string token)
        {
            using (var response = await SendAsync(HttpMethod.Post, "barcodes", item, token).ConfigureAwait(false))
            {
                ApiResponse answer = null;
                try
                {
                    answer = JsonConvert.DeserializeObject<ApiResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
                catch (JsonException)
                {
                    // Not an answer of ours, e.g. a proxy's error page.
                }
                return answer ?? new ApiResponse { Success = false, Message = (int)response.StatusCode + " " + response.ReasonPhrase };
            }
        }

        /// <summary>
        /// The user's barcodes that belong to no move.
        /// </summary>
        public async Task<List<BarcodeReaded>> GetBarcodesAsync(string token)
        {
            return await GetAsync<List<BarcodeReaded>>("barcodes", token).ConfigureAwait(false) ?? new List<BarcodeReaded>();
        }

        public async Task<List<MoveDetailBarcode>> GetBarcodesByMoveAsync(string token, Guid idMove)
        {
            return await GetAsync<List<MoveDetailBarcode>>("barcodes/move/" + idMove, token).ConfigureAwait(false) ?? new List<MoveDetailBarcode>();
        }

        public async Task DeleteBarcodeAsync(int id, string token)
        {
            (await SendAsync(HttpMethod.Delete, "barcodes/" + id, null, token).ConfigureAwait(false)).Dispose();
        }

        /// <summary>
        /// Removes the user's barcodes that belong to no move.
        /// </summary>
        public async Task PostBarcodeTruncateAsync(string token)
        {
            (await SendAsync(HttpMethod.Post, "barcodes/truncate", null, token).ConfigureAwait(false)).Dispose();
        }

        /// <summary>
        /// Every box type, counted over the user's barcodes that belong to no move.
        /// </summary>
        public async Task<List<VirtualBox>> GetVirtualBoxesAsync(string token)
        {
            return await GetAsync<List<VirtualBox>>("boxes", token).ConfigureAwait(false) ?? new List<VirtualBox>();
        }

        public async Task<List<VirtualBox>> GetVirtualBoxesByMoveAsync(string token, Guid idMove)
        {
            return await GetAsync<List<VirtualBox>>("boxes/move/" + idMove, token).ConfigureAwait(false) ?? new List<VirtualBox>();
        }

        public async Task<bool> PostNewPackageCodesAsync(List<PackageLogItem> items, string token)
        {
            using (var response = await SendAsync(HttpMethod.Post, "packages", items, token).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        private static Task<T> GetAsync<T>(string path, string token)
        {
            return ReadAsync<T>(HttpMethod.Get, path, token);
        }

        /// <summary>
        /// The reply's body as T, or default when the status is not a success.
        /// </summary>
        private static async Task<T> ReadAsync<T>(HttpMethod method, string path, string token)
        {
            using (var response = await SendAsync(method, path, null, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return default(T);
                }
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Sends body as JSON when there is one; the caller disposes the reply.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body, string token)
        {
            using (var request = new HttpRequestMessage(method, new Uri(BaseUri, path)))
            {
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                return await client.SendAsync(request).ConfigureAwait(false);
            }
        }
    }
}
