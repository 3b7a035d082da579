/*
 * Runs HcprenderWrapper.exe under mono as a separate process and checks its exit code, its
 * standard output and the files it leaves in a temporary folder. xUnit makes a new instance for
 * each test, so every test gets its own folder, created by the constructor and deleted with all
 * its contents by Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class HcprenderWrapperTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Guid jobId = Guid.NewGuid();

        public HcprenderWrapperTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RendersJobToOutputFile()
        {
            // The job file is named after the job id with .job, and the output is expected beside
            // it as .out with the same content.
            File.WriteAllText(Path.Combine(folder, jobId + ".job"), "%!PS\nshowpage\n");

            var (exitCode, _) = Run(RenderArguments());

            Assert.Equal(0, exitCode);
            Assert.Equal("%!PS\nshowpage\n", File.ReadAllText(Path.Combine(folder, jobId + ".out")));
        }

        [Fact]
        public void FailsOnWrongArgumentCount()
        {
            // Passes only two arguments, where RenderArguments passes ten; the wrapper reports the
            // count it got.
            var (exitCode, output) = Run($"{jobId} \"{folder}\"");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Incorrect count of arguments (2).", output);
        }

        [Fact]
        public void FailsOnMissingJobFile()
        {
            // No .job file is written, so rendering fails with an IO error and leaves no .out
            // file.
            var (exitCode, output) = Run(RenderArguments());

            Assert.NotEqual(0, exitCode);
            Assert.Contains("RENDER_RESULT_IO_ERROR", output);
            Assert.False(File.Exists(Path.Combine(folder, jobId + ".out")));
        }

        private string RenderArguments()
        {
            // Job id, then the test folder twice as input and output folder, then the rendering
            // options: ten arguments in all.
            return $"{jobId} \"{folder}\" \"{folder}\" VENDOR_HP OUTPUT_TYPE_PCL6 true DUPLEX_TYPE_LONG 2 Left2 UpperLeft";
        }

        private static (int, string) Run(string arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HcprenderWrapper.exe");
            var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            using (var process = Process.Start(startInfo))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return (process.ExitCode, output);
            }
        }
    }
}
