/*
 * Runs the spooler end to end as a separate Mono process. The constructor prepares a job store, a
 * Controller that answers the spooler's Ymq calls and records its reports in received, and a REST
 * listener, and fills settings with the ports and store path. Each test adds jobs, calls
 * StartSpooler to copy the build and write those settings into its config, and sends a request
 * through the controller. It then polls with Until for report lines or for files the printer
 * scripts write. Dispose writes the spooler's captured output and every received message to the
 * test log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common;
using Contracts;
using JobStores;
using Newtonsoft.Json;
using RemoteProxies;
using Xunit;
using Xunit.Abstractions;
using Ymq;

namespace Tests
{
    /// <summary>
    /// FlexiSpooler.exe run under Mono from a copy of its build folder, its settings pointing at the test folder, a
    /// test-side Controller (Ymq server and REST API) and the printer stand-ins of stubs/printers.
    /// </summary>
    public class SpoolerTests : RemoteProxiesTestBase
    {
        /// <summary>
        /// The controller addresses requests to this id, and the raw, LPR and IPP theory also uses
        /// it, parsed, as the job's original spooler.
        /// </summary>
        private const string spoolerId = "5f1d2c3b-2222-4000-8000-000000000008";
        private const string requestId = "7:spoc1:127.0.0.1";
        /// <summary>
        /// A one-page PostScript document. Delivered bytes are compared with it byte for byte, so
        /// any change made on the way fails the test.
        /// </summary>
        private static readonly byte[] postScript = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Page: 1 1\n72 720 moveto (Report) show showpage\n%%EOF\n");
        private readonly ITestOutputHelper output;
        private readonly IServer controller;
        /// <summary>
        /// Filled from the stdout and stderr handlers, which run off the test thread, so every
        /// append takes a lock on it.
        /// </summary>
        private readonly StringBuilder spoolerOutput = new StringBuilder();
        private readonly Dictionary<string, string> settings;
        private readonly string store;
        /// <summary>
        /// Not readonly because the cleaner test replaces the list. The GetJobList handler reads
        /// the field on each call, so the replacement is what the spooler sees.
        /// </summary>
        private List<string> jobList = new List<string>();

        public SpoolerTests(ITestOutputHelper output)
        {
            this.output = output;
            store = Path.Combine(folder, "JobStore");
            Install(new JobStoreInstaller(), new RemoteProxiesInstaller());
            // The store must be initialized before AddJob can write the .job and .jobinfo files.
            Assert.True(container.Resolve<IJobStore>().Initialize());
            controller = StartController("127.0.0.1", services =>
            {
                // The map holds smtpPassword beside displayName; the HTTP test expects the spooler
                // to pass on only displayName.
                services.Register<object, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap",
                    _ => new Dictionary<string, string> { { "displayName", "Floor 1" }, { "smtpPassword", "secret" } });
                services.Register<JobListRequest, List<string>>("JobsService.GetJobList", _ => jobList);
                // These report texts are the exact strings the tests wait for, so changing the
                // format breaks the tests.
                services.Register<PrintProgress>("JobsService.JobIsPrinting", progress => received.Enqueue($"printing {progress.JobGuid}"));
                services.Register<PrintResult>("JobsService.JobWasPrinted", result => received.Enqueue($"printed {result.JobGuid} {result.ResultCode}"));
            });
            var restPort = FreePort();
            // Records each call's method, path and body, so the accounting check can find the POST
            // to /accountedPrintJobs.
            Serve($"http://127.0.0.1:{restPort}/", context =>
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    received.Enqueue($"rest {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}: {reader.ReadToEnd()}");
                }
            });

            // The test folder's JobStore is passed as path, so the spooler and the test share one
            // store.
            settings = new Dictionary<string, string>
            {
                { "spoolerId", spoolerId }, { "controllerPort", controllerPort.ToString() }, { "controllerHttpRestApiPort", restPort.ToString() },
                { "spoolerPort", spoolerPort.ToString() }, { "desktopInterfacePort", desktopInterfacePort.ToString() }, { "path", store },
                { "remoteConfigurationRefreshInterval", "1" }
            };
        }

        /// <summary>
        /// Each case gives the delivery method, the script that listens as the printer, the queue
        /// path it serves, and the file pattern of what it writes.
        /// </summary>
        [Theory]
        [InlineData(DeliveryMethod.Raw, "raw_printer.py", "", "*.prn")]
        [InlineData(DeliveryMethod.Lpr, "lpd_printer.py", "queue", "df*")]
        [InlineData(DeliveryMethod.Ipp, "ipp-printer.sh", "ipp/print", "*.ps")]
        public async Task PrintJob_IsDeliveredReportedAndAccounted_AndTheLastUsedPrinterIsKept(DeliveryMethod method, string script, string queue, string printed)
        {
            var spool = Path.Combine(folder, "spool");
            // Self accounting is what makes the spooler POST the accounted job; jobId 7 in that
            // body is the number set by PrintJob.
            var printer = Printer(method, StartPrinter(script, spool), queue, DeviceAccountingType.Self);
            var spooler = await StartSpooler();
            var job = await AddJob(postScript);

            Assert.True(await Request("SpoolerService.PrintJob", new PrintRequest(requestId, PrintJob(job, Guid.Parse(spoolerId)), Alice, printer)));

            await Until(() => received.Contains($"printed {job} Success"));
            Assert.Contains($"printing {job}", received);
            Assert.Equal(postScript, Printed(spool, printed));
            await Until(() => received.Any(r => r.StartsWith("rest POST /accountedPrintJobs") && r.Contains("\"jobId\":7")));
            // lastUsedPrinters.json is looked for in the test folder, the spooler's working
            // directory, and must record the port just used.
            Assert.Contains($"\"port\":{printer.Port}", File.ReadAllText(Until(() => Directory.GetFiles(folder, "lastUsedPrinters.json").FirstOrDefault())));

            // SIGTERM stops the spooler.
            Process.Start("kill", $"-TERM {spooler.Id}").WaitForExit();
            // A clean SIGTERM shutdown must end within 15 seconds with exit code 0.
            Assert.True(spooler.WaitForExit(15000));
            Assert.Equal(0, spooler.ExitCode);
        }

        [Fact]
        public async Task PrintJob_ToAPrinterThatIsOff_IsReportedAsACommunicationError()
        {
            await StartSpooler();
            var job = await AddJob(postScript);

            // FreePort returns a port nobody listens on, so the connection fails and no printing
            // report may come before the failure.
            Assert.True(await Request("SpoolerService.PrintJob", new PrintRequest(requestId, PrintJob(job), Alice, Printer(DeliveryMethod.Raw, FreePort()))));

            await Until(() => received.Contains($"printed {job} CommunicationError"));
            Assert.DoesNotContain($"printing {job}", received);
        }

        [Fact]
        public async Task PrintJobBatch_AfterAFailedJob_FailsTheRestWithoutDeliveringThem()
        {
            var spool = Path.Combine(folder, "spool");
            var printer = Printer(DeliveryMethod.Raw, StartPrinter("raw_printer.py", spool));
            await StartSpooler();
            var withoutData = await AddJob(postScript);
            // Only the data file is deleted; the .jobinfo stays, so the job is known but cannot be
            // read.
            File.Delete(Path.Combine(store, withoutData + ".job"));
            var next = await AddJob(postScript);

            var batch = new PrintRequestBatch(requestId, new[] { PrintJob(withoutData), PrintJob(next) }, Alice, printer, null, false);
            Assert.True(await Request("SpoolerService.PrintJobBatch", batch));

            await Until(() => received.Contains($"printed {next} Failed"));
            Assert.Contains($"printed {withoutData} Failed", received);
            // A port probe may leave an empty file, but no job data may reach the printer once the
            // first job failed.
            Assert.All(Directory.GetFiles(spool), file => Assert.Equal(0, new FileInfo(file).Length));
        }

        [Fact]
        public async Task Print3DJob_DeliversThePackageUnchanged()
        {
            var spool = Path.Combine(folder, "spool");
            var printer = Printer(DeliveryMethod.Raw, StartPrinter("raw_printer.py", spool));
            await StartSpooler();
            byte[] package;
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposing the archive. That
                // disposal writes the zip's central directory, which is why ToArray comes after
                // it.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    zip.CreateEntry("3D/3dmodel.model");
                }
                package = memory.ToArray();
            }
            // With is3D the JobInfo gets no job languages instead of PostScript.
            var job = await AddJob(package, true);

            Assert.True(await Request("SpoolerService.Print3DJob", new PrintRequest3D(requestId, PrintJob(job), Alice, printer)));

            await Until(() => received.Contains($"printed {job} Success"));
            Assert.Equal(package, Printed(spool, "*.prn"));
        }

        [Fact]
        public async Task PrintJob_FarRoaming_IsForwardedOverHttpToTheNextSpoolerOnThePath()
        {
            HttpListenerRequest forwarded = null;
            var data = new MemoryStream();
            Serve($"http://127.0.0.2:{spoolerPort}/", context =>
            {
                context.Request.InputStream.CopyTo(data);
                forwarded = context.Request;
            });
            await StartSpooler();
            var job = await AddJob(postScript);
            var printer = Printer(DeliveryMethod.Raw, 9100);

            var request = new PrintRequest(requestId, PrintJob(job), Alice, printer, false, new Queue<string>(new[] { "127.0.0.2" }));
            Assert.True(await Request("SpoolerService.PrintJob", request));

            // Until returns forwarded as soon as the listener has set it.
            var next = Until(() => forwarded);
            Assert.EndsWith("/ReceiveJob", next.Url.AbsolutePath);
            Assert.Equal(postScript, data.ToArray());
            // Both headers carry Base64-encoded JSON; the JobInfo and PrintRequest must name the
            // same job, and the request must name the same printer port.
            Assert.Equal(job, JsonConvert.DeserializeObject<JobInfo>(next.Headers["JobInfo"].Base64Decode()).Id);
            var forwardedRequest = JsonConvert.DeserializeObject<PrintRequest>(next.Headers["PrintRequest"].Base64Decode());
            Assert.Equal((job, printer.Port), (forwardedRequest.PrintJob.JobGuid, forwardedRequest.Printer.Port));
        }

        [Fact]
        public async Task HttpApi_AnswersPingAndTheRemoteConfigurationWithoutSecrets()
        {
            await StartSpooler();

            using (var http = new System.Net.Http.HttpClient())
            {
                // Blocks on the POST itself and returns the task that reads the reply body as
                // text.
                Task<string> Post(string service) => http.PostAsync($"http://127.0.0.1:{spoolerPort}/{service}", new System.Net.Http.StringContent("")).Result.Content.ReadAsStringAsync();

                Assert.Equal("true", await Post("ping"));
                // Polls until the spooler has fetched the remote configuration, because the first
                // answers may not contain it yet.
                await Until(() => Post("ConfigurationService.getConfigurationAsMap").Result.Contains("displayName"));
                // The exact JSON proves smtpPassword is stripped from the answer.
                Assert.Equal("{\"displayName\":\"Floor 1\"}", await Post("ConfigurationService.getConfigurationAsMap"));
            }
        }

        [Fact]
        public async Task JobCleaner_DeletesTheOldJobsTheControllerNoLongerLists()
        {
            // Both jobs are written before the spooler starts, so the cleaner finds them on its
            // first runs.
            var kept = await AddJob(postScript);
            var dropped = await AddJob(postScript);
            jobList = new List<string> { kept.ToString() };
            foreach (var file in Directory.GetFiles(store))
            {
                // Backdating every file by an hour makes both jobs old; only the controller's list
                // then decides which one survives.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
            }

            // Extra settings are appended after the defaults, so this schedule is written into the
            // config as well.
            await StartSpooler(("spoolerCleanerSchedule", "0/1 * * * * ?"));

            await Until(() => Directory.GetFiles(store, dropped + ".*").Length == 0);
            // The listed job must keep both its data and info files.
            Assert.Equal(new[] { ".job", ".jobinfo" }, Directory.GetFiles(store, kept + ".*").Select(Path.GetExtension).OrderBy(e => e));
        }

        private static User Alice => new User("alice", "Alice");

        /// <summary>
        /// Job number 7 is the jobId the accounting check looks for; originalSpooler defaults to
        /// Guid.Empty when a test passes none.
        /// </summary>
        private static PrintJob PrintJob(Guid job, Guid originalSpooler = default) =>
            new PrintJob(7, job, "Report", originalSpooler, new FinishingOptions(), new VendorSpecifics());

        private static Printer Printer(DeliveryMethod method, int port, string queue = "", DeviceAccountingType accounting = DeviceAccountingType.None) =>
            new Printer("127.0.0.1", port, PrinterVendor.Unknown, method, "Printer", "Floor 1", accounting, "utf-8", queue, new Tag[0]);

        /// <summary>
        /// Size is taken from the data length, and 3D jobs carry no job languages.
        /// </summary>
        private Task<Guid> AddJob(byte[] data, bool is3D = false) => AddJob(new JobInfo
        {
            Title = "Report", Size = data.Length, IsParsable = true, Is3DJob = is3D, JobLanguages = is3D ? new JobLanguage[0] : new[] { JobLanguage.PostScript },
            FinishingOptions = new FinishingOptions(), Properties = new PrintJobProperties { CopiesCount = 1, PaperFormats = new List<Contracts.DataTransfer.Accounting.PaperFormat>() }
        }, data);

        // What a printer stand-in received: its first complete, non-empty file (a port probe leaves an empty one).
        private static byte[] Printed(string spool, string pattern) => File.ReadAllBytes(Until(() => Directory.GetFiles(spool, pattern, SearchOption.AllDirectories)
            .FirstOrDefault(file => !file.Contains(".part") && new FileInfo(file).Length > 0)));

        /// <summary>
        /// True only when the request reached the spooler within 30 seconds and the spooler replied
        /// true; a timeout or a false reply both give false.
        /// </summary>
        private async Task<bool> Request<T>(string service, T data)
        {
            var request = await controller.TryRequest<T, bool>(spoolerId, service, data, TimeSpan.FromSeconds(30));
            return request.Result == RequestResult.Succeeded && request.Reply;
        }

        // The build folder copied to <folder>/bin with the test's settings in its FlexiSpooler.exe.config; the spooler's
        // working directory is then the test folder.
        private async Task<Process> StartSpooler(params (string key, string value)[] more)
        {
            // The build path takes the configuration folder name from the parent of the test's
            // base directory, plus net48.
            var build = Path.Combine(repository, "Spooler", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
            var bin = Path.Combine(folder, "bin");
            foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the build folder, so subfolders are recreated
                // under bin.
                var copy = Path.Combine(bin, file.Substring(build.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            var configuration = XDocument.Load(Path.Combine(bin, "FlexiSpooler.exe.config"));
            var appSettings = configuration.Root.Element("appSettings");
            foreach (var (key, value) in settings.Select(s => (s.Key, s.Value)).Concat(more))
            {
                // Earlier entries with the same key are removed first, so each key appears once
                // and the test's value wins.
                appSettings.Elements("add").Where(add => (string)add.Attribute("key") == key).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            configuration.Save(Path.Combine(bin, "FlexiSpooler.exe.config"));

            var spooler = Start(new ProcessStartInfo("mono", $"\"{Path.Combine(bin, "FlexiSpooler.exe")}\"") { RedirectStandardOutput = true, RedirectStandardError = true });
            DataReceivedEventHandler keep = (sender, e) => { lock (spoolerOutput) spoolerOutput.AppendLine(e.Data); };
            spooler.OutputDataReceived += keep;
            spooler.ErrorDataReceived += keep;
            // Reading both streams asynchronously keeps the child from blocking on a full output
            // pipe.
            spooler.BeginOutputReadLine();
            spooler.BeginErrorReadLine();
            // The spooler counts as started only after the controller has logged its connection
            // from 127.0.0.1.
            await Until(() => received.Contains("connected to 127.0.0.1"));
            return spooler;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The spooler's output goes to the test log after base.Dispose runs, so it includes
            // everything captured up to that point.
            output.WriteLine(spoolerOutput.ToString());
            output.WriteLine(string.Join(Environment.NewLine, received));
        }
    }
}
