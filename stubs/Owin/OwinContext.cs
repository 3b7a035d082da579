// Stand-in for Microsoft.Owin's OwinContext (the Owin package can't be restored): the Web API host fills in the request's remote address.
namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinRequest Request { get; } = new OwinRequest();
    }
}
