/*
 * Optionally cuts a PDF job down to a page range. Initialize first lets the base class prepare the
 * stream. When both ends of the range are set, it activates the Aspose license and extracts those
 * pages into an in-memory PDF that replaces the job stream.
 */
using System;
using System.IO;
using Common;
using Configuration;
using Performance;
using Aspose.Pdf.Facades;
using Contracts;

namespace JobModifier
{
    public class PdfJobModifier : JobModifier
    {
        public PdfJobModifier(
            IDeliveryConfiguration deliveryConfiguration,
            IHeaderModifier headerModifier,
            IXcptModifier xcptModifier,
            IJobDeliveryProgressSource jobDeliveryProgressSource,
            IPerformance performance)
            : base(deliveryConfiguration, headerModifier, xcptModifier, jobDeliveryProgressSource, performance) 
        {}

        protected override Stream Initialize(Stream jobData)
        {
            var initialPdf = base.Initialize(jobData);
            return ApplyPageRange(initialPdf, request.PrintJob.FinishingOptions.PageRange);
        }

        private Stream ApplyPageRange(Stream inputPdf, PageRange pageRange)
        {
            // A range with only one end set is treated the same as no range.
            if (!pageRange.First.HasValue || !pageRange.Last.HasValue)
            {
                //no range specified, return the original PDF
                return inputPdf;
            }

            AsposeLicense.LicenseActivator.Activate();

            var newFile = new MemoryStream();

            var fileEditor = new PdfFileEditor();
            // A false result from Extract throws, so the job does not go on with an incomplete
            // document.
            if (!fileEditor.Extract(inputPdf, pageRange.First.Value, pageRange.Last.Value, newFile))
            {
                throw new ApplicationException("Failed to apply page range");
            }

            // Rewinds the stream so the next reader starts at the first byte rather than where
            // Extract stopped writing.
            newFile.Seek(0, SeekOrigin.Begin);

            return newFile;
        }
    }
}
