/*
 * Obtains an authentication token string using a given HTTP authentication configuration.
 */
using System.Threading.Tasks;
using Contracts;

namespace DesktopInterface
{
	public interface IHttpAuthentication
	{
		Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration);
	}
}
