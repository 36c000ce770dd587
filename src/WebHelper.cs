/*
 * Generic GET and POST helpers for JSON APIs whose replies carry errcode and errmsg. Both
 * deserialize a successful, non-empty body into T. Otherwise they build a fresh T with ErrCode -1,
 * carrying the exception message when one was thrown. The constraint T : SendResult, new() is what
 * lets them create and fill that fallback of the caller's type.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace RALVAVEX.NotifyMessage
{
    public static class WebHelper
    {
        /// <summary>
        /// A non-success status is never read, so the fallback has an empty ErrMsg and the HTTP
        /// status code is not reported.
        /// </summary>
        public static async Task<T> GetAsync<T>(string url) where T : SendResult, new()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(url);

                    var result = string.Empty; //接口返回的结果 
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result);
                    }
                    var data = new T();
                    data.ErrMsg = string.Empty;
                    data.ErrCode = -1;
                    return data;
                }
            }
            catch (Exception ex)
            {
                var data = new T();
                data.ErrMsg = ex.Message;
                data.ErrCode = -1;
                return data;
            }
        }

        /// <summary>
        /// Same handling as GetAsync. The data is sent as-is with content type application/json;
        /// charset=utf-8, so it must already be serialized JSON.
        /// </summary>
        public static async Task<T> PostAsync<T>(string url, string data) where T : SendResult, new()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var httpContent = new StringContent(data);
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    httpContent.Headers.ContentType.CharSet = "utf-8";
                    var response = await httpClient.PostAsync(url, httpContent);

                    var result = string.Empty; //接口返回的结果 
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result);
                    }
                    var errorResult = new T();
                    errorResult.ErrMsg = string.Empty;
                    errorResult.ErrCode = -1;
                    return errorResult;
                }
            }
            catch (Exception ex)
            {
                var errorResult = new T();
                errorResult.ErrMsg = ex.Message;
                errorResult.ErrCode = -1;
                return errorResult;
            }
        }
    }
}
