/*
 * Returns a job's preview as base64 and generates it on the first request. If no preview is stored
 * yet, 3D jobs go to the 3D analyzer. Other jobs are rendered by an external parser process, which
 * reads the job data on its standard input and is given the job store path. Loading and rendering
 * both race the cancellation task, and rendering also has a fixed timeout. A null result stands
 * for rendering being disabled, cancellation, an unparsable job or no preview being produced.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using JobReceiver;
using JobStores;
using Logging;
using NLog;

namespace Services
{
  internal class PreviewRenderer : IPreviewRenderer
  {
    public PreviewRenderer(IJobStore jobStore, IConfiguration configuration, IJobStoreConfiguration jobStoreConfiguration, IJobAnalyzer3D jobAnalyzer3D)
    {
      this.jobStore = jobStore;
      this.configuration = configuration;
      this.jobStoreConfiguration = jobStoreConfiguration;
      this.jobAnalyzer3D = jobAnalyzer3D;
    }


    public async Task<JobPreview> GetPreviewInBase64(Guid jobId, Task cancellation)
    {
      if (configuration.PreviewResolution == Configuration.Resolution.None)
      {
        logger.Warn($"Cannot generate preview of job [{jobId}]. Rendering is disabled in configuration.");
        return null;
      }

      var loadingInfo = jobStore.Load<JobInfo>(jobId);
      // A false result from Before is treated as cancellation, and no preview is returned.
      if (!await loadingInfo.Before(cancellation).ConfigureAwait(false))
        return null;

      var jobInfo = loadingInfo.Result;
      if (!jobInfo.IsParsable)
      {
        logger.Warn($"Cannot generate preview of job [{jobId}]. Parser cannot be used.");
        return null;
      }

      if (!jobStore.Contains<JobPreview>(jobId))
      {
        if (jobInfo.Is3DJob)
        {
          await jobAnalyzer3D.ExtractPreview(jobInfo, cancellation).ConfigureAwait(false);
        }
        else
        {
          await Run2DPreviewRendering(jobId, jobInfo, cancellation).ConfigureAwait(false);
        }
      }

      // This is checked again because generation can finish without a preview in the store, and
      // that case also returns null.
      if (!jobStore.Contains<JobPreview>(jobId))
        return null;

      logger.Info($"Getting preview [{jobId}].");

      var previewBinary = await jobStore.LoadJobPreview(jobId).ConfigureAwait(false);
      var previewBase64 = Convert.ToBase64String(previewBinary);

      return new JobPreview(previewBase64);
    }


    private async Task Run2DPreviewRendering(Guid jobId, JobInfo jobInfo, Task cancellation)
    {
      if (!jobStore.Contains(jobId))
        throw new ApplicationException($"Job [{jobId}] was not found, unable to render preview.");

      logger.Info($"Job preview [{jobId}] not found. Starting rendering.");

      // If any job language is PCLXL or PDF, this sets the forceBW argument, which is passed apart
      // from the finishing option's own ForceBw flag.
      var forceBW = jobInfo.JobLanguages.Any(lan => lan.Equals(JobLanguage.PCLXL) || lan.Equals(JobLanguage.PDF));

      using (var jobData = jobStore.Open(jobId))
      {
        var parserDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        var parserProcessPath = Path.Combine(parserDirectory, "ParserProcess.exe");
        // The job store path is resolved against the parent of the assembly's directory.
        var jobStorePath = Path.Combine(Directory.GetParent(parserDirectory).FullName, jobStoreConfiguration.Path);
        // Booleans format as True or False, so the arguments look like "<dpi> True False <jobId>
        // "<store path>"", and the current activity id is put in front of them at launch.
        var parserProcessArguments = configuration.PreviewResolution.ToDpi() + " " +
                                     forceBW + " " +
                                     (jobInfo.FinishingOptions?.ForceBw ?? false) + " " +
                                     jobId + " \"" +
                                     jobStorePath + "\"";

        try
        {
          var rendering = ExternalProcess.Run(parserProcessPath, $"{ActivityScope.CurrentActivityId} {parserProcessArguments}",
                                              parserInput => FeedProcessStandardInput(jobData, parserInput, cancellation));

          var parserProcess = rendering.Executing.Before(cancellation);
          var timeout = Task.Delay(rendererTimeout);

          var exitedTask = await Task.WhenAny(parserProcess, timeout).ConfigureAwait(false);
          // The process is killed when the timeout wins or Before reports false; in either case
          // the success check below still decides whether to throw.
          if ((exitedTask != parserProcess) || !parserProcess.Result)
          {
            rendering.Process.Kill();

            logger.Debug($"Preview rendering for [{jobId}] was cancelled due to service stopping.");
          }

          if (!rendering.Executing.Result.IsSuccess)
          {
            throw new ApplicationException($"Failed to render preview [{jobId}].");
          }
        }
        catch (IOException ex)
        {
          // Only an IOException with this HResult is swallowed and traced; any other is rethrown.
          if (ex.HResult != -2147024787) throw;
          logger.Trace("Ignoring pipe ended exception (preview rendering).");
        }
      }
    }


    /// <summary>
    /// Copies the job data to the parser in BufferSize chunks until the end of the stream;
    /// cancellation is checked before each read, so copying stops at the next chunk boundary.
    /// </summary>
    private async Task FeedProcessStandardInput(Stream jobData, BinaryWriter parserInput, Task cancellation)
    {
      int bytesRead;
      var buffer = new byte[configuration.BufferSize];

      while (!cancellation.IsCompleted && (bytesRead = await jobData.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
      {
        parserInput.Write(buffer, 0, bytesRead);
      }
    }


    private readonly IJobStore jobStore;

    private readonly IConfiguration configuration;

    /// <summary>
    ///   This timeout must exist and is used as a safeguard against eternal hanging of job parsing.
    ///   It should never happen, but just in case something went terribly wrong, it is better to drop the job eventually.
    /// </summary>
    private static readonly TimeSpan rendererTimeout = TimeSpan.FromMinutes(3);

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly IJobStoreConfiguration jobStoreConfiguration;
    private readonly IJobAnalyzer3D jobAnalyzer3D;
  }
}
