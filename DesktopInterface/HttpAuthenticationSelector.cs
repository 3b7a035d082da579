/*
 * Typed-factory selector that returns AzureActiveDirectoryAuthentication when called with the
 * single argument AzureActiveDirectory. Every other call uses Windsor's default component
 * selection.
 */
using System;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;

namespace DesktopInterface
{
    public class HttpAuthenticationSelector : DefaultTypedFactoryComponentSelector
    {
        protected override Type GetComponentType(MethodInfo method, object[] arguments)
        {
            if (arguments.Length == 1 && (HttpAuthenticationMethod)arguments[0] == HttpAuthenticationMethod.AzureActiveDirectory)
            {
                return typeof(AzureActiveDirectoryAuthentication);
            }

            return base.GetComponentType(method, arguments);
        }
    }
}
