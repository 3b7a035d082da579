/*
 * Emits one PostScript resource block that forces duplex, simplex, grayscale and collation from
 * the finishing options. The block defines four boolean flags and applies the forced page-device
 * settings at once. It then saves the built-in setpagedevice in NoahDict and redefines
 * setpagedevice so that later calls lose the keys those flags own. The whole block is added as a
 * single pattern-less entry.
 */
using Contracts;
using JobModifier;
using System.Collections.Generic;
using System.Text;

namespace JobModifier
{
    public class BasicPsModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "%%BeginProlog";

        public string StopDoingModificationsAfterThis { get; }

        public BasicPsModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();
            StringBuilder forcingOptionsResource = new StringBuilder();
            var finishingOptions = request.PrintJob.FinishingOptions;
            // bool.ToString gives "True" or "False", and lowercasing turns these into PostScript's
            // true and false literals. Example: a duplex side, no gray and 2 copies give
            // NNForceDuplex true, NNForceSimplex false, NNForceGray false and NNForceCollate true.
            forcingOptionsResource.Append("\n%%BeginResource: Forcing options \n");
            forcingOptionsResource.Append("/NNForceDuplex " + finishingOptions.Side.IsDuplex().ToString().ToLowerInvariant() +
                                          " def \n");
            forcingOptionsResource.Append("/NNForceSimplex " + finishingOptions.Side.IsSimplex().ToString().ToLowerInvariant() +
                                          " def \n");
            forcingOptionsResource.Append("/NNForceGray " + finishingOptions.ForceBw.ToString().ToLowerInvariant() + " def \n");
            // Collation is forced whenever any copy count is set, whatever its value.
            forcingOptionsResource.Append(
                "/NNForceCollate " + finishingOptions.CopiesCount.HasValue.ToString().ToLowerInvariant() + " def \n");
            forcingOptionsResource.Append("   NNForceCollate { <</Collate true>> setpagedevice } if\n");
            forcingOptionsResource.Append("   NNForceGray { <</ProcessColorModel /DeviceGray>> setpagedevice } if\n");
            forcingOptionsResource.Append("   NNForceSimplex { <</Duplex false>> setpagedevice } if\n");
            forcingOptionsResource.Append("   NNForceDuplex { <</Duplex true>> setpagedevice } if\n");
            forcingOptionsResource.Append(
                "                /NoahDict 5 dict def \n    NoahDict /setpagedevice /setpagedevice load put \n   /setpagedevice { \n");
            // Inside the redefined operator, each set flag removes its own key from the incoming
            // dictionary. The saved operator runs only if at least one key remains, so a request
            // that carries nothing but forced keys is dropped.
            forcingOptionsResource.Append("       /tempDict exch def \n       NNForceGray tempDict /ProcessColorModel known and { tempDict /ProcessColorModel undef } if \n");
            forcingOptionsResource.Append("       NNForceSimplex tempDict /Duplex known and { tempDict /Duplex undef } if\n");
            forcingOptionsResource.Append("       NNForceDuplex tempDict /Duplex known and { tempDict /Duplex undef } if\n");
            forcingOptionsResource.Append("       NNForceCollate tempDict /Collate known and { tempDict /Collate undef } if\n");
            forcingOptionsResource.Append("       tempDict length 1 ge { NoahDict begin tempDict setpagedevice end} if\n   } bind def\n   %%EndResource\n");
            Modifications.Add(forcingOptionsResource.ToString());
        }
    }
}
