/*
 * Supplies the user principal name of the current user.
 */
namespace DesktopInterface
{
  public interface IDomainService
  {
    string GetUserPrincipalName();
  }
}
