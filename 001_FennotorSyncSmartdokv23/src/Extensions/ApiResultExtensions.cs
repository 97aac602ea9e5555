using Fennotor.Sync.Smartdok.ApiModels;
using Fennotor.Sync.Smartdok.Results;
using Newtonsoft.Json;

namespace Fennotor.Sync.Smartdok.Extensions
{
    public static class ApiResultExtensions
    {
        /// <summary>The error body that the API answered with, or null when the body is not one.</summary>
        public static ErrorApiModel DeserializeAsDataError<T>(this ApiResult<T> result)
        {
            try
            {
                var error = JsonConvert.DeserializeObject<ErrorApiModel>(result.Content ?? "");
                return error?.Error == null && error?.Message == null ? null : error;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
