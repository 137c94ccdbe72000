using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VelraTro.Json
{
    /// <summary>
    /// The JSON constants.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// Web API 的序列化设置：camelCase 命名
        /// </summary>
        public static JsonSerializerSettings WebApiSerializerSettings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
    }
}
