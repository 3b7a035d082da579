/*
 * Contract for building header modification groups from a print request and driver, each group
 * with an insertion line prefix and a stop marker.
 */
using Contracts;
using System.Collections.Generic;
namespace JobModifier
{
    public interface IHeaderModificationFactory
    {
        List<IHeaderModificationGroup> Create(PrintRequest request, Driver printDriver);
    }

    public interface IHeaderModificationGroup
    {
        List<HeaderModification> Modifications { get; }
        string InsertionLinePrefix { get; }
        string StopDoingModificationsAfterThis { get; }
    }
}
