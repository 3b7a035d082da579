/*
 * Castle Windsor typed-factory selector that picks the user-name service from a UserNameFormat
 * passed as the first argument.
 */
using System;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Configuration;

namespace DesktopInterface
{
    public class DirectoryServiceSelector : DefaultTypedFactoryComponentSelector
    {
        protected override Type GetComponentType(MethodInfo method, object[] arguments)
        {
            // Nt4Host and PrincipalName map to their own services. Any other format, or a first
            // argument that is not a UserNameFormat, falls back to OnlyUsernameService.
            if (arguments[0] is UserNameFormat userNameFormat)
            {
                switch (userNameFormat)
                {
                    case UserNameFormat.Nt4Host:
                        return typeof(Nt4UsernameService);

                    case UserNameFormat.PrincipalName:
                        return typeof(PrincipalNameService);
                }
            }

            return typeof(OnlyUsernameService);
        }
    }
}
