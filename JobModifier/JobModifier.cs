/*
 * Streams a print job from input to output in buffers of the configured size. The first buffer
 * gets header handling: an optional generated PJL job start, then the job's own XCPT or a default
 * one, then the rest of the buffer. Later buffers pass through the header modifier only while it
 * still reports that modification is needed. After the input ends, any bytes the header modifier
 * held back are written, followed by a PJL end of job when one is being added. Modify stores the
 * request and the output delegate in fields, so one instance must handle only one job at a time.
 */
using System.Threading.Tasks;

namespace JobModifier
{
    using Common;
    using System;
    using Configuration;
    using Contracts;
    using System.IO;
    using NLog;
    using Performance;
    using System.Linq;
    using JobDeliverer;


    /// <summary>
    /// Subclasses can override Initialize, WriteOutput, Flush and Dispose to swap the input stream
    /// or intercept output.
    /// </summary>
    public class JobModifier : IJobModifier, IDisposable
    {
        protected readonly IDeliveryConfiguration deliveryConfiguration;
        protected readonly IPerformance performance;

        private readonly IHeaderModifier headerModifier;
        private readonly IXcptModifier xcptModifier;

        protected readonly IJobDeliveryProgressSource jobDeliveryProgressSource;

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by each Modify call. Every write, including those from subclasses, goes through this
        /// delegate.
        /// </summary>
        protected Func<byte[], Task> writeOutput;
        protected PrintRequest request;
        protected Driver printDriver = Driver.Postscript;

        public JobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier, IXcptModifier xcptModifier, IJobDeliveryProgressSource jobDeliveryProgressSource, IPerformance performance)
        {
            this.deliveryConfiguration = deliveryConfiguration;
            this.headerModifier = headerModifier;
            this.xcptModifier = xcptModifier;
            this.jobDeliveryProgressSource = jobDeliveryProgressSource;
            this.performance = performance;
        }

        /// <summary>
        /// The order is fixed: Initialize prepares the header modifier before any buffer is read,
        /// and Flush runs only after the whole job has been written.
        /// </summary>
        public virtual async Task Modify(PrintRequest request, Stream jobData, Func<byte[], Task> writeOutput)
        {
            this.writeOutput = writeOutput;
            this.request = request;

            // A subclass may return a different stream here, and that stream is the one that is
            // read.
            Stream jobDataActual = Initialize(jobData);
            await WriteModifiedJob(jobDataActual).ConfigureAwait(false);

            // Flush also runs after a cancelled transfer, because WriteModifiedJob returns
            // normally in that case.
            this.Flush();
        }

        /// <summary>
        /// The header modifier has to be initialized with the request and driver before its Modify
        /// is called on the first buffer.
        /// </summary>
        protected virtual Stream Initialize(Stream jobData)
        {
            headerModifier.Initialize(request, printDriver);
            return jobData;
        }

        /// <summary>
        /// The same buffer array is reused for every read. Each write is awaited before the next
        /// read, so the output delegate must finish with the bytes before its task completes.
        /// </summary>
        private async Task WriteModifiedJob(Stream jobData)
        {
            var buffer = new byte[this.deliveryConfiguration.BufferSize];
            var bufferNumber = 0;
            int readBytes;

            while ((readBytes = await jobData.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                // Cancellation returns early, which skips FinishModification and the PJL end of
                // job, so held-back header bytes are not written.
                if (jobDeliveryProgressSource.IsCancellationRequested)
                {
                    logger.Warn($"Cancellation of job [{request.PrintJob.JobGuid}] requested. Stopping data transfer.");
                    return;
                }

                // Only the first read is searched for the PJL header and XCPT. Later buffers are
                // streamed from offset 0.
                if (bufferNumber == 0)
                {
                    await WriteFirstModifiedBuffer(buffer, readBytes).ConfigureAwait(false);
                }
                else
                {
                    await WriteModifiedBuffer(buffer, 0, readBytes).ConfigureAwait(false);
                }

                // Progress counts bytes read from the input, not the bytes written, which can
                // differ after modification.
                jobDeliveryProgressSource.AddToTransferredSize(readBytes);

                bufferNumber++;
            }

            // Bytes the header modifier is still holding (for example, a header line split across
            // reads) are written before the closing PJL.
            await FinishModification().ConfigureAwait(false);

            // This closes the job that GetPjlBeforeXcpt opened with "@PJL JOB" when NeedAddPjl was
            // true.
            if (request.NeedAddPjl())
            {
                await WriteOutput(request.Printer.JobEncoding.GetBytes($"\x1b%-12345X@PJL EOJ\n\x1b%-12345X")).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Works on the first read only. If PostScript normalisation returns a new array, its
        /// length replaces readBytes, so all later offsets refer to that array.
        /// </summary>
        private async Task WriteFirstModifiedBuffer(byte[] buffer, int readBytes)
        {
            var bufferActual = buffer;
            var readBytesActual = readBytes;

            // Applies to PostScript jobs that will carry no XCPT. The first PJL command is moved
            // onto its own line before any rules run.
            if (request.PrintJob.JobLanguages.Contains(JobLanguage.PostScript) && !request.JobWillContainXcpt())
            {
                bufferActual = buffer.EnsureFirstPjlCommandOnSeparateLine(readBytes);
                readBytesActual = bufferActual.Length;
            }

            // A range of (0, 0) for non-XPS jobs means no XCPT is cut out, so the rest of the
            // buffer is written from offset 0.
            var xcptRange = new XcptRange(0, 0);
            if (request.PrintJob.JobLanguages.Contains(JobLanguage.XPS))
            {
                xcptRange = bufferActual.FindXcpt();
            }

            await WriteModifiedPjlBeforeXcpt(bufferActual, xcptRange).ConfigureAwait(false);
            await WriteModifiedXcpt(bufferActual, xcptRange).ConfigureAwait(false);
            await WriteModifiedRestOfBuffer(bufferActual, readBytesActual, xcptRange.EndPosition).ConfigureAwait(false);
        }

        /// <summary>
        /// An empty prefix writes nothing. Otherwise, the prefix passes through the header modifier
        /// so the PJL rules apply to it.
        /// </summary>
        private async Task WriteModifiedPjlBeforeXcpt(byte[] buffer, XcptRange xcptRange)
        {
            var pjlBeforeXcpt = GetPjlBeforeXcpt(buffer, xcptRange);
            if (pjlBeforeXcpt.Length == 0)
            {
                return;
            }

            await WriteOutput(this.headerModifier.Modify(pjlBeforeXcpt)).ConfigureAwait(false);
        }

        private byte[] GetPjlBeforeXcpt(byte[] buffer, XcptRange xcptRange)
        {
            if (request.NeedAddPjl())
            {
                return request.Printer.JobEncoding.GetBytes($"\x1b%-12345X@PJL JOB\n");
            }

            if (request.PrintJob.JobLanguages.Contains(JobLanguage.XPS))
            {
                return buffer.SubArray(0, xcptRange.StartPosition);
            }

            if (request.NeedAddXcpt())
            {
                return buffer.SubArray(0, buffer.PositionOfSecondPjlLine());
            }

            return new byte[0];
        }

        /// <summary>
        /// Subclasses override this to redirect or transform every output write.
        /// </summary>
        protected virtual Task WriteOutput(byte[] buffer)
        {
            return this.writeOutput(buffer);
        }

        /// <summary>
        /// XPS jobs reuse the XCPT found in the buffer. Other jobs that need one get a minimal
        /// template wrapped in PJL. Otherwise, an empty XCPT means nothing is written.
        /// </summary>
        private async Task WriteModifiedXcpt(byte[] buffer, XcptRange xcptRange)
        {
            var xcpt = new XcptInJob(string.Empty, wrapped: false);

            if (request.PrintJob.JobLanguages.Contains(JobLanguage.XPS))
            {
                xcpt = buffer.GetXcptFromBuffer(xcptRange);
            }
            else if (request.NeedAddXcpt())
            {
                // The only content inside this template is an empty job-template-attributes
                // element. XcptModifier fills in that element.
                xcpt = new XcptInJob(@"<?xml version=""1.0"" encoding=""UTF-8""?><!DOCTYPE xpif SYSTEM ""xpif-v02052.dtd""><xpif version = ""1.0"" cpss-version=""2.05"" xml:lang=""en""><job-template-attributes /></xpif>", wrapped: true);
            }

            // The XCPT is only written when one was found or generated here.
            if (xcpt.IsEmpty)
            {
                return;
            }

            var modifiedXcpt = this.xcptModifier.ModifyXcpt(xcpt, request);
            await WriteOutput(request.Printer.JobEncoding.GetBytes(modifiedXcpt)).ConfigureAwait(false);
        }

        /// <summary>
        /// The rest of the buffer starts at the end of the XCPT, which is 0 when there is none.
        /// When PJL is added, a language line goes in first.
        /// </summary>
        private async Task WriteModifiedRestOfBuffer(byte[] buffer, int readBytes, int xcptEndPosition)
        {
            if (request.NeedAddPjl())
            {
                // The line names the first job language, in upper case. For example,
                // JobLanguage.PostScript gives "@PJL ENTER LANGUAGE=POSTSCRIPT". JobLanguages must
                // not be empty at this point.
                var pclLanguageEnter = request.Printer.JobEncoding.GetBytes("@PJL ENTER LANGUAGE=" + request.PrintJob.JobLanguages.First().ToString().ToUpperInvariant() + "\n");
                var pclLanguageEnterModified = this.headerModifier.Modify(pclLanguageEnter);
                await WriteOutput(pclLanguageEnterModified).ConfigureAwait(false);

                // the PJL start sequence was already written above, so skip the job's own one
                if (buffer.StartsWithPjlStart())
                {
                    // The start sequence is 9 characters long. For example, with 4096 bytes read
                    // and no XCPT, the rest is written from offset 9 with a length of 4087.
                    xcptEndPosition += "\x1b%-12345X".Length;
                }
            }

            // The length is the count of bytes read minus the start offset, so trailing unused
            // bytes of the buffer are never written.
            await WriteModifiedBuffer(buffer, xcptEndPosition, readBytes - xcptEndPosition).ConfigureAwait(false);
        }

        /// <summary>
        /// The range is copied out with SubArray, so only the bytes that were read go to the header
        /// modifier or the output.
        /// </summary>
        private async Task WriteModifiedBuffer(byte[] buffer, int fromPosition, int length)
        {
            var bufferPart = buffer.SubArray(fromPosition, length);

            // This is checked on every call. Once the header modifier reports that no more
            // modification is needed, bytes pass straight through.
            if (this.headerModifier.ModificationNeeded)
            {
                var bufferPartModified = this.headerModifier.Modify(bufferPart);
                await WriteOutput(bufferPartModified).ConfigureAwait(false);
            }
            else
            {
                await WriteOutput(bufferPart).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Nothing is written when the header modifier holds no leftover bytes.
        /// </summary>
        private async Task FinishModification()
        {
            var restOfBuffer = this.headerModifier.GetRestOfBuffer();
            if (restOfBuffer.Length == 0)
            {
                return;
            }
            await WriteOutput(restOfBuffer).ConfigureAwait(false);
        }

        /// <summary>
        /// Both methods are empty hooks here. Subclasses that buffer output or own resources
        /// override them.
        /// </summary>
        public virtual void Flush()
        {
        }
        public virtual void Dispose()
        {
        }
    }
}
