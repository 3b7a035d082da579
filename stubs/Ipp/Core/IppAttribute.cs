// Stand-in for the IPP client library (not public): one attribute with its values
// (int for integer/enum, bool for boolean, string for character strings, null for out-of-band, byte[] otherwise).
using System.Collections.Generic;

namespace Ipp.Core
{
    public class IppAttribute
    {
        public IppAttribute(IppTag tag, string name, params object[] values)
        {
            Tag = tag;
            Name = name;
            Values = new List<object>(values);
        }

        public IppTag Tag { get; }

        public string Name { get; }

        public List<object> Values { get; }
    }
}
