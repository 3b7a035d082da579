/*
 * Creates an HTTP authentication component for a method and takes it back through Release.
 */
using Contracts;

namespace DesktopInterface
{
	public interface IHttpAuthenticationFactory
	{
		IHttpAuthentication Create(HttpAuthenticationMethod method);
		void Release(IHttpAuthentication component);
	}
}
