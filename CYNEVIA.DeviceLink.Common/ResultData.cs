using Newtonsoft.Json;

namespace CYNEVIA.DeviceLink.Common
{
    /// <summary>
    /// The result of a device call: its code, message and the value it returned.
    /// </summary>
    public class ResultData
    {
        public int Code { get; set; }

        public string Msg { get; set; }

        public object Result { get; set; }

        /// <summary>
        /// Renders this result as JSON text for the log.
        /// </summary>
        public string GetStringByObject()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
