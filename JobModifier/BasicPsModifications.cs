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
            StringBuilder horizontalHeader = new StringBuilder();
            var finishingOptions = request.PrintJob.FinishingOptions;
            horizontalHeader.Append("\n%%BeginResource: Forcing options \n");
            horizontalHeader.Append("/NNForceDuplex " + finishingOptions.Side.IsDuplex().ToString().ToLowerInvariant() +
                                    " def \n");
            horizontalHeader.Append("/NNForceSimplex " + finishingOptions.Side.IsSimplex().ToString().ToLowerInvariant() +
                                    " def \n");
            horizontalHeader.Append("/NNForceGray " + finishingOptions.ForceBw.ToString().ToLowerInvariant() + " def \n");
            horizontalHeader.Append(
                "/NNForceCollate " + finishingOptions.CopiesCount.HasValue.ToString().ToLowerInvariant() + " def \n");
            horizontalHeader.Append("   NNForceCollate { <</Collate true>> setpagedevice } if\n");
            horizontalHeader.Append("   NNForceGray { <</ProcessColorModel /DeviceGray>> setpagedevice } if\n");
            horizontalHeader.Append("   NNForceSimplex { <</Duplex false>> setpagedevice } if\n");
            horizontalHeader.Append("   NNForceDuplex { <</Duplex true>> setpagedevice } if\n");
            horizontalHeader.Append(
                "                /NoahDict 5 dict def \n    NoahDict /setpagedevice /setpagedevice load put \n   /setpagedevice { \n");
            horizontalHeader.Append("       /tempDict exch def \n       NNForceGray tempDict /ProcessColorModel known and { tempDict /ProcessColorModel undef } if \n");
            horizontalHeader.Append("       NNForceSimplex tempDict /Duplex known and { tempDict /Duplex undef } if\n");
            horizontalHeader.Append("       NNForceDuplex tempDict /Duplex known and { tempDict /Duplex undef } if\n");
            horizontalHeader.Append("       NNForceCollate tempDict /Collate known and { tempDict /Collate undef } if\n");
            horizontalHeader.Append("       tempDict length 1 ge { NoahDict begin tempDict setpagedevice end} if\n   } bind def\n   %%EndResource\n");
            Modifications.Add(horizontalHeader.ToString());
        }
    }
}
