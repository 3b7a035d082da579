/*
 * Modify creates the output folder, runs the wrapper through Render and waits for it. It then
 * streams the file the wrapper wrote to writeOutput in chunks of the configured buffer size,
 * counting each chunk as delivery progress. Render turns the request's finishing options into the
 * wrapper's positional arguments through the To… maps. It throws when the wrapper's exit code is
 * not 0, and the output folder is deleted in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using JobDeliverer;
using JobStores;
using NLog;

namespace JobModifier
{
    /// <summary>
    /// Renders the job in the job store to PDF for the printer by HcprenderWrapper.exe (beside this assembly), with the
    /// job's finishing options, and hands the rendered job on to the printer.
    /// </summary>
    public class JobModifierHcprender : IJobModifier
    {
        private const string wrapperFileName = "HcprenderWrapper.exe";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IJobStore jobStore;
        private readonly IJobDeliveryProgressSource jobDeliveryProgressSource;
        /// <summary>
        /// The folder belongs to the instance, not to a job. Each Modify creates it and deletes it
        /// with its contents when done, whether the job finished, failed or was cancelled.
        /// </summary>
        private readonly string outputFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public JobModifierHcprender(IDeliveryConfiguration deliveryConfiguration, IJobStore jobStore, IJobDeliveryProgressSource jobDeliveryProgressSource)
        {
            this.deliveryConfiguration = deliveryConfiguration;
            this.jobStore = jobStore;
            this.jobDeliveryProgressSource = jobDeliveryProgressSource;
        }

        public async Task Modify(PrintRequest request, Stream jobData, Func<byte[], Task> writeOutput)
        {
            var jobGuid = request.PrintJob.JobGuid;
            Directory.CreateDirectory(outputFolder);
            try
            {
                await Render(request).ConfigureAwait(false);

                // The rendered job is the file named after the job's GUID with ".out". If the
                // wrapper wrote no such file, File.OpenRead throws and the folder is still
                // deleted.
                using (var rendered = File.OpenRead(Path.Combine(outputFolder, jobGuid + ".out")))
                {
                    var buffer = new byte[deliveryConfiguration.BufferSize];
                    int readBytes;
                    while ((readBytes = await rendered.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        // Cancellation is checked before each chunk and ends the transfer with a
                        // normal return, not an exception, so the caller may have received only
                        // part of the job.
                        if (jobDeliveryProgressSource.IsCancellationRequested)
                        {
                            logger.Warn($"Cancellation of job [{jobGuid}] requested. Stopping data transfer.");
                            return;
                        }

                        // Only the readBytes bytes actually read are passed on, through SubArray,
                        // so a short last chunk carries no stale bytes.
                        await writeOutput(buffer.SubArray(0, readBytes)).ConfigureAwait(false);
                        jobDeliveryProgressSource.AddToTransferredSize(readBytes);
                    }
                }
            }
            finally
            {
                Directory.Delete(outputFolder, true);
            }
        }

        private async Task Render(PrintRequest request)
        {
            var jobGuid = request.PrintJob.JobGuid;
            var options = request.PrintJob.FinishingOptions;
            // SystemTags may be null: ?.Contains then gives null, which is not true, so the job is
            // rendered in color unless ForceBw is set.
            var grayscale = options.ForceBw || request.Printer.SystemTags?.Contains(Tag.Monochrome) == true;
            // The arguments are positional, with the bool formatted as True or False and a missing
            // copy count as 0. For example: guid "jobdir" "outdir" VENDOR_OTHER OUTPUT_TYPE_PDF
            // False DUPLEX_TYPE_LONG 2 Left2 UpperLeft.
            var arguments = string.Join(" ", jobGuid, Quoted(Path.GetDirectoryName(Path.GetFullPath(jobStore.GetPathToJob(jobGuid)))),
                Quoted(outputFolder), "VENDOR_OTHER", "OUTPUT_TYPE_PDF", grayscale, ToDuplexType(options.Side), options.CopiesCount ?? 0,
                ToPunching(options.Punching), ToStapling(options.Stapling));
            var wrapper = Path.Combine(Path.GetDirectoryName(typeof(JobModifierHcprender).Assembly.Location), wrapperFileName);

            logger.Info($"Rendering job [{jobGuid}]: {wrapperFileName} {arguments}");
            // UseShellExecute must be false for standard output to be redirected.
            var startInfo = new ProcessStartInfo(wrapper, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // stall the wrapper. That text, such as the wrapper's argument error, becomes the
                // exception message.
                var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException($"Failed to render job [{jobGuid}]: {output.Trim()}");
                }
            }
        }

        /// <summary>
        /// Quoting keeps a path that contains spaces as one argument.
        /// </summary>
        private static string Quoted(string path) => $"\"{path}\"";

        /// <summary>
        /// One-sided and any other value give DUPLEX_TYPE_NONE.
        /// </summary>
        private static string ToDuplexType(SideFinishingOption side) => side switch
        {
            SideFinishingOption.TwoSidedLongEdge => "DUPLEX_TYPE_LONG",
            SideFinishingOption.TwoSidedShortEdge => "DUPLEX_TYPE_SHORT",
            _ => "DUPLEX_TYPE_NONE"
        };

        /// <summary>
        /// Any punching not listed, including none, becomes "Ignore".
        /// </summary>
        private static string ToPunching(Punching punching) => punching switch
        {
            Punching.TwoHolesLeft => "Left2",
            Punching.ThreeHolesLeft => "Left3",
            Punching.FourHolesLeft => "Left4",
            Punching.TwoHolesRight => "Right2",
            Punching.ThreeHolesRight => "Right3",
            Punching.FourHolesRight => "Right4",
            Punching.TwoHolesTop => "Top2",
            Punching.ThreeHolesTop => "Top3",
            Punching.FourHolesTop => "Top4",
            _ => "Ignore"
        };

        /// <summary>
        /// The left and top-left single staples share UpperLeft, as the right ones share
        /// UpperRight; any stapling not listed becomes "Ignore".
        /// </summary>
        private static string ToStapling(Stapling stapling) => stapling switch
        {
            Stapling.OneLeft => "UpperLeft",
            Stapling.TopLeft => "UpperLeft",
            Stapling.OneRight => "UpperRight",
            Stapling.TopRight => "UpperRight",
            Stapling.TwoLeft => "LeftW",
            Stapling.TwoRight => "RightW",
            Stapling.OneTop => "UpperW",
            _ => "Ignore"
        };

        /// <summary>
        /// Nothing is held between calls: the output folder is removed by Modify itself.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
