/*
 * Serializes any object to a JSON string using Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace SoldeVex.PriveBex.Common
{
    public static class JSONHelper
    {
        public static string objectToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
