using System.Text.Json.Serialization;

namespace SoldaTor.HttpApi.Models
{
    /// <summary>
    /// 响应参数
    /// </summary>
    public class Response<TData>
    {
        /// <summary>
        /// 响应码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 响应类型
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// 响应消息
        /// </summary>
        [JsonPropertyName("message")]
        public string? Msg { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        [JsonPropertyName("result")]
        public TData? Data { get; set; }

        /// <summary>
        /// 时间
        /// </summary>
        public string? Time { get; set; }

        /// <summary>
        /// 验证参数/Http请求参数是否有错误
        /// </summary>
        /// <exception cref="HttpApiClientException"></exception>
        public void Validate()
        {
            // Any code other than 200 counts as failure, including other 2xx values. A 200
            // response passes even when Data is null, so callers must still check the result
            // themselves.
            if (Code != 200)
            {
                // The server message, which may be null, and the code travel in the exception.
                // There is no inner exception.
                throw new HttpApiClientException(Msg, Code, null);
            }
        }
    }

}
