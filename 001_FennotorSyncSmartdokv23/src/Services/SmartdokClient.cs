/*
 * Sends JSON requests to Smartdok's API through one RestSharp client and turns each HTTP answer
 * into an ApiResult. Get, Post and Put all pass to Send, which serializes the body, runs the
 * request and keeps the raw body on every result so an error body can be read later.
 */
using System.Threading.Tasks;
using Fennotor.Sync.Smartdok.Results;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace Fennotor.Sync.Smartdok.Services
{
    /// <summary>
    /// Calls Smartdok's REST API at the settings' address with their user name and password.
    /// A resource may start with a slash or not, and carry its query string.
    /// </summary>
    public class SmartdokClient
    {
        private readonly RestClient _client;

        public SmartdokClient(SmartdokSyncConnectionInfo connectionInfo)
        {
            // Built once per instance, so every request reuses the base URL and basic
            // authentication.
            _client = new RestClient(new RestClientOptions(connectionInfo.BaseUrl)
            {
                Authenticator = new HttpBasicAuthenticator(connectionInfo.UserName, connectionInfo.Password)
            });
        }

        /// <summary>
        /// A reference-type body defaults to null and sends none, but a value type such as int
        /// defaults to 0, which is not null, so "0" goes as the body.
        /// </summary>
        public Task<ApiResult<TResult>> Get<TResult, TBody>(string resource, TBody body = default) =>
            Send<TResult, TBody>(Method.Get, resource, body);

        public Task<ApiResult<TResult>> Post<TResult, TBody>(string resource, TBody body) =>
            Send<TResult, TBody>(Method.Post, resource, body);

        public Task<ApiResult<TResult>> Put<TResult, TBody>(string resource, TBody body) =>
            Send<TResult, TBody>(Method.Put, resource, body);

        private async Task<ApiResult<TResult>> Send<TResult, TBody>(Method method, string resource, TBody body)
        {
            var request = new RestRequest(resource.TrimStart('/'), method);
            if (body != null)
                request.AddStringBody(JsonConvert.SerializeObject(body), DataFormat.Json);
            var response = await _client.ExecuteAsync(request);
            // Data is filled only on success; ErrorMessage takes RestSharp's message when there is
            // one, else the status, e.g. "404 Not Found".
            return new ApiResult<TResult>
            {
                IsOk = response.IsSuccessful,
                Data = response.IsSuccessful ? JsonConvert.DeserializeObject<TResult>(response.Content) : default,
                ErrorMessage = response.IsSuccessful ? null : response.ErrorMessage ?? $"{(int)response.StatusCode} {response.StatusDescription}",
                Content = response.Content
            };
        }
    }
}
