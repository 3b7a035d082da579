/*
 * Rewrites an XCPT XML header for a print request. It loads the text into an XmlDocument and sets
 * accounting, color, copies, sides and finishing values under job-template-attributes. It then
 * writes the XML back with tab indentation and, when asked, prefixes every line with "@PJL XCPT ".
 * Punching, stapling and folding all add their values to the same finishings node.
 */
using Common;
using Contracts;
using NLog;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace JobModifier
{
    public class XcptModifier : IXcptModifier
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The XML writer ends the DOCTYPE with "[]&gt;", and GetXmlString replaces that with
        /// "&gt;".
        /// </summary>
        private const string problematicTagEnd = "[]>";
        private const string properTagEnd = ">";

        /// <summary>
        /// Each of the following constants is a finishing value, held as text, that is written into
        /// the finishings node.
        /// </summary>
        private const string finishingsNodeName = "finishings";
        private const string stapleTopLeft = "20";
        private const string stapleTopRight = "22";
        private const string edgeStitchLeft = "24";
        private const string edgeStitchTop = "25";
        private const string edgeStitchRight = "26";
        private const string stapleDualLeft = "28";
        private const string stapleDualTop = "29";
        private const string stapleDualRight = "30";
        private const string punch2Hole = "90";
        private const string punch3Hole = "91";
        private const string punch4Hole = "92";
        private const string punchLeft = "93";
        private const string punchTop = "94";
        private const string punchRight = "95";
        private const string punch2HoleLeft = "97";
        private const string punch2HoleTop = "98";
        private const string punch2HoleRight = "99";
        private const string punch3HoleLeft = "101";
        private const string punch3HoleTop = "102";
        private const string punch3HoleRight = "103";
        private const string punch4HoleLeft = "105";
        private const string punch4HoleTop = "106";
        private const string punch4HoleRight = "107";
        private const string foldBiShortEdgeNSheetConcave = "113";
        private const string foldBiShortEdgeSingleSheetConcave = "1003";
        private const string foldCShortEdgeBottomInThirdsSingleSheetConcave = "1000";
        private const string foldZShortEdgeInThirdsSingleSheetConcave = "1001";

        /// <summary>
        /// Any failure to parse or modify the XCPT is logged with the request and the XCPT, then
        /// rethrown unchanged.
        /// </summary>
        public string ModifyXcpt(XcptInJob xcpt, PrintRequest request)
        {
            try
            {
                // With no resolver, the external DTD named in the DOCTYPE is not fetched while
                // loading.
                var xcptDocument = new XmlDocument { XmlResolver = null};
                xcptDocument.LoadXml(xcpt.Xcpt);

                PerformModifications(xcptDocument, request);

                return GetXcptHeaders(xcptDocument, xcpt.Wrapped);
            }
            catch (Exception exception)
            {
                logger.Warn(exception, $"Exception caused by modification for print request: [{request}]\n on XCPT header: \n{xcpt}");
                throw;
            }
        }

        private void PerformModifications(XmlDocument xml, PrintRequest request)
        {
            // The XPath searches the whole document. If there is no job-template-attributes
            // element, the XCPT is returned with no changes.
            var jobTemplateAttributesNode = xml.DocumentElement?.SelectSingleNode("//job-template-attributes");
            if (jobTemplateAttributesNode == null) return;

            //~mandatory
            ApplyAccountingInfo(jobTemplateAttributesNode, request);

            // Each step below returns without changes when its option is unset (false, null or
            // Undefined).
            var fOptions = request.PrintJob.FinishingOptions;
            ApplyBw(jobTemplateAttributesNode, fOptions.ForceBw);
            ApplyCopies(jobTemplateAttributesNode, fOptions.CopiesCount);
            ApplySide(jobTemplateAttributesNode, fOptions.Side);
            ApplyPunching(jobTemplateAttributesNode, fOptions.Punching);
            ApplyStapling(jobTemplateAttributesNode, fOptions.Stapling);
            ApplyFolding(jobTemplateAttributesNode, fOptions.Folding);
        }

        private void ApplyAccountingInfo(XmlNode jobTemplateAttributesNode, PrintRequest request)
        {
            jobTemplateAttributesNode.AddOrModifyXcptNode("job-accounting-user-id", request.User.UserName, Syntax.Name, true, false);
            jobTemplateAttributesNode.AddOrModifyXcptNode("job-account-id", request.PrintJob.JobId.ToString(), Syntax.Name, true, false);
            jobTemplateAttributesNode.AddOrModifyXcptNode("job-originating-user-name", request.User.UserName, Syntax.Name, true, false);
        }

        private void ApplyBw(XmlNode jobTemplateAttributesNode, bool forceBw)
        {
            if (!forceBw) return;
            jobTemplateAttributesNode.AddOrModifyXcptNode("color-effects-type", "monochrome-grayscale", Syntax.Keyword, false, false);
        }

        private void ApplyCopies(XmlNode jobTemplateAttributesNode, int? copiesCount)
        {
            if (!copiesCount.HasValue) return;
            jobTemplateAttributesNode.AddOrModifyXcptNode("copies", copiesCount.Value.ToString(), Syntax.Integer, false, false);
        }

        /// <summary>
        /// A side that is not duplex gives "one-sided". Among duplex values, only TwoSidedShortEdge
        /// gives the short-edge keyword, and every other duplex value gives "two-sided-long-edge".
        /// </summary>
        private void ApplySide(XmlNode jobTemplateAttributesNode, SideFinishingOption side)
        {
            if (side == SideFinishingOption.Undefined) return;
            var sideNodeValue = "one-sided";
            if (side.IsDuplex())
                sideNodeValue = side == SideFinishingOption.TwoSidedShortEdge ? "two-sided-short-edge" : "two-sided-long-edge";

            jobTemplateAttributesNode.AddOrModifyXcptNode("sides", sideNodeValue, Syntax.Keyword, false, false);
        }

        private void ApplyPunching(XmlNode jobTemplateAttributesNode, Punching punching)
        {
            if (punching == Punching.Undefined) return;
            // This creates or reuses the finishings node. The lookup that follows searches from
            // the document root and takes the first finishings element anywhere.
            jobTemplateAttributesNode.AddOrModifyXcptNode(finishingsNodeName, "", Syntax.OneSetOf, false, false);
            var finishingsNode = jobTemplateAttributesNode.SelectSingleNode($"//{finishingsNodeName}");

            switch (punching)
            {
                // Each punching choice writes three values: the hole count, the edge, and the
                // combined hole count with edge.
                case Punching.TwoHolesLeft:
                    AddValueNodes(finishingsNode, punch2Hole, punchLeft, punch2HoleLeft);
                    break;
                case Punching.ThreeHolesLeft:
                    AddValueNodes(finishingsNode, punch3Hole, punchLeft, punch3HoleLeft);
                    break;
                case Punching.FourHolesLeft:
                    AddValueNodes(finishingsNode, punch4Hole, punchLeft, punch4HoleLeft);
                    break;
                case Punching.TwoHolesRight:
                    AddValueNodes(finishingsNode, punch2Hole, punchRight, punch2HoleRight);
                    break;
                case Punching.ThreeHolesRight:
                    AddValueNodes(finishingsNode, punch3Hole, punchRight, punch3HoleRight);
                    break;
                case Punching.FourHolesRight:
                    AddValueNodes(finishingsNode, punch4Hole, punchRight, punch4HoleRight);
                    break;
                case Punching.TwoHolesTop:
                    AddValueNodes(finishingsNode, punch2Hole, punchTop, punch2HoleTop);
                    break;
                case Punching.ThreeHolesTop:
                    AddValueNodes(finishingsNode, punch3Hole, punchTop, punch3HoleTop);
                    break;
                case Punching.FourHolesTop:
                    AddValueNodes(finishingsNode, punch4Hole, punchTop, punch4HoleTop);
                    break;
            }
        }

        /// <summary>
        /// Adds one value child per text, in the order given.
        /// </summary>
        private void AddValueNodes(XmlNode parent, params string[] innerTexts)
        {
            foreach (var innerText in innerTexts)
            {
                parent.AddOrModifyXcptNode("value", innerText, Syntax.Enum, false, true);
            }
        }

        private void ApplyStapling(XmlNode jobTemplateAttributesNode, Stapling stapling)
        {
            if (stapling == Stapling.Undefined) return;
            jobTemplateAttributesNode.AddOrModifyXcptNode(finishingsNodeName, "", Syntax.OneSetOf, false, false);
            var finishingsNode = jobTemplateAttributesNode.SelectSingleNode($"//{finishingsNodeName}");

            switch (stapling)
            {
                case Stapling.OneLeft: AddValueNodes(finishingsNode, stapleTopLeft);
                    break;
                case Stapling.OneRight: AddValueNodes(finishingsNode, stapleTopRight);
                    break;
                // One top staple is written as the top edge-stitch value plus the dual-top value.
                // Two staples on a side are written as that side's edge stitch plus its dual
                // value.
                case Stapling.OneTop: AddValueNodes(finishingsNode, edgeStitchTop, stapleDualTop);
                    break;
                case Stapling.TwoLeft: AddValueNodes(finishingsNode, edgeStitchLeft, stapleDualLeft);
                    break;
                case Stapling.TwoRight: AddValueNodes(finishingsNode, edgeStitchRight, stapleDualRight);
                    break;
            }
        }

        private void ApplyFolding(XmlNode jobTemplateAttributesNode, Folding folding)
        {
            if (folding == Folding.Undefined) return;
            jobTemplateAttributesNode.AddOrModifyXcptNode(finishingsNodeName, "", Syntax.OneSetOf, false, false);
            var finishingsNode = jobTemplateAttributesNode.SelectSingleNode($"//{finishingsNodeName}");

            switch (folding)
            {
                case Folding.Bi: AddValueNodes(finishingsNode, foldBiShortEdgeSingleSheetConcave);
                    break;
                case Folding.BiN: AddValueNodes(finishingsNode, foldBiShortEdgeNSheetConcave);
                    break;
                case Folding.C: AddValueNodes(finishingsNode, foldCShortEdgeBottomInThirdsSingleSheetConcave);
                    break;
                case Folding.Z: AddValueNodes(finishingsNode, foldZShortEdgeInThirdsSingleSheetConcave);
                    break;
            }
        }

        private string GetXcptHeaders(XmlDocument xcpt, bool wrappedInPjl)
        {
            var xmlString = GetXmlString(xcpt);

            if (wrappedInPjl)
            {
                var re = new Regex(@"^\s*", RegexOptions.Multiline);
                xmlString = re.Replace(xmlString, "@PJL XCPT ");
            }

            return xmlString + '\n';
        }

        private string GetXmlString(XmlDocument xcpt)
        {
            // UTF-8 without a byte order mark keeps a BOM character from appearing at the start of
            // the decoded string.
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\n",
                Encoding = new UTF8Encoding(false),
            };

            using (var stream = new MemoryStream())
            {
                // Disposing the writer flushes it before the stream is read.
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    xcpt.Save(writer);
                }

                // the writer closes the DOCTYPE with an empty internal subset "[]>" - write it as ">" for Obrefen to understand
                return Encoding.UTF8.GetString(stream.ToArray()).Replace(problematicTagEnd, properTagEnd);
            }
        }
    }
}
