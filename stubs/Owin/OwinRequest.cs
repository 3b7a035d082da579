// Stand-in for Microsoft.Owin's OwinRequest (the Owin package can't be restored): only the remote address.
namespace Microsoft.Owin
{
    public class OwinRequest
    {
        public string RemoteIpAddress { get; set; }
    }
}
