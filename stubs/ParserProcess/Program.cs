// Stand-in for ParserProcess.exe, the preview renderer that PreviewRenderer runs (not public): reads the job from standard
// input and writes a fixed one-pixel PNG as the job's preview into the job store.
// Arguments: <activityId> <dpi> <forceBw> <forceBw> <jobId> <jobStorePath>
using System;
using System.IO;
using Contracts;

namespace ParserProcess
{
    internal static class Program
    {
        private const string preview = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR42mP4DwABAQEAHLCMmQAAAABJRU5ErkJggg==";

        private static void Main(string[] args)
        {
            Console.OpenStandardInput().CopyTo(Stream.Null);

            var previewPath = Path.Combine(args[5], args[4] + JobSuffixes.jobItemSuffixes[typeof(JobPreview)]);
            File.WriteAllBytes(previewPath, Convert.FromBase64String(preview));
        }
    }
}
