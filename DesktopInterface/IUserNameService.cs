/*
 * Returns a user name asynchronously.
 */
using System.Threading.Tasks;

namespace DesktopInterface
{
  public interface IUserNameService
  {
    Task<string> GetUsername();
  }
}
