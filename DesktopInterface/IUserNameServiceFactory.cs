/*
 * Creates a user-name service for an optional name format and takes it back through Release.
 */
using Configuration;

namespace DesktopInterface
{
  public interface IUserNameServiceFactory
  {
    IUserNameService Create(UserNameFormat? format);

    void Release(IUserNameService userNameService);
  }
}
