/*
 * Authentication settings held as a string-to-string dictionary with the default, case-sensitive
 * key comparer.
 */
using System.Collections.Generic;

namespace Contracts
{
    public class HttpAuthenticationConfiguration : Dictionary<string, string>
    {
    }
}
