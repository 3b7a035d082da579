/*
 * Vendor-specific job values, both optional and null by default.
 */
using Newtonsoft.Json;

namespace Contracts
{
    public class VendorSpecifics
    {
        public VendorSpecifics(string userIdHolder = null, string kmDriverJobId = null)
        {
            UserIdHolder = userIdHolder;
            KmDriverJobId = kmDriverJobId;
        }

        public string UserIdHolder { get; }

        public string KmDriverJobId { get; }

        /// <summary>
        /// Another name for UserIdHolder; JsonIgnore keeps it out of JSON so the value is written
        /// once.
        /// </summary>
        [JsonIgnore]
        public string RicohUserCode => UserIdHolder;
    }
}
