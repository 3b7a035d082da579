/*
 * Checks delivery of a two-page PostScript job through the printer that the installed factory
 * picks for each delivery method, against printers the test starts on loopback ports. Deliver
 * drives a printer in the order Initialize, PrintBuffer twice, Finish, then Dispose and Release,
 * and the tests check the result code along with what the printer kept in its spool folder. For
 * LPR, Relay sits between the spooler and the printer and copies the spooler's bytes into a
 * stream, so the wire format can be checked. StartStoppedPrinter answers IPP with a fixed stopped
 * state, and two tests call the job data processor directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common;
using Contracts;
using Ipp.Core;
using JobDeliverer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Delivery by LPR, IPP and IPPS through JobDelivererInstaller's printer factory, to the printer stand-ins
    /// (stubs/printers) started on free loopback ports.
    /// </summary>
    public class JobDelivererTests : SpoolerTestBase
    {
        /// <summary>
        /// Two %%Page sections; the IPP monitor test expects two printed pages.
        /// </summary>
        private static readonly byte[] postScript = Encoding.ASCII.GetBytes(
            "%!PS-Adobe-3.0\n%%Pages: 2\n%%EndComments\n%%Page: 1 1\nshowpage\n%%Page: 2 2\nshowpage\n%%EOF\n");

        [Fact]
        public async Task LprJobPrinter_SendsQueueUserTitleAndTheJobSizeUpFront()
        {
            var spool = Path.Combine(folder, "lpd");
            var wire = new MemoryStream();
            // The spooler is sent to the relay's port, and the relay forwards to the printer's
            // port while copying what the spooler sends into wire.
            var port = Relay(StartPrinter("lpd_printer.py", spool), wire);
            Install(new JobDelivererInstaller());
            var request = Request(DeliveryMethod.Lpr, port, "queue1");

            // The size JobDeliverer hands over when CalculateJobSizeBeforeDelivery is set.
            var result = await Deliver<LprJobPrinter>(request, postScript, jobSize: postScript.Length);

            Assert.Equal(ResultCode.Ok, result.ResultCode);
            // In LPR (RFC 1179) the receive-data-file subcommand is byte 3, then the byte count,
            // then the file name, so this checks that the known job size is sent before the data.
            Assert.Contains($"\x03{postScript.Length} dfA", Encoding.ASCII.GetString(wire.ToArray()));
            // Until gives back the first job directory that is not named .part; the queue name
            // ends the directory name.
            var job = Until(() => Directory.GetDirectories(spool).FirstOrDefault(d => !d.EndsWith(".part")));
            Assert.EndsWith("-queue1", job);
            var controlFile = File.ReadAllText(Directory.GetFiles(job, "cfA*").Single());
            // Control file lines: P names the user and J the job title, both taken from Request.
            Assert.Contains("Palice\n", controlFile);
            Assert.Contains("JQuarterly report\n", controlFile);
            Assert.Equal(postScript, File.ReadAllBytes(Directory.GetFiles(job, "dfA*").Single()));
        }

        [Fact]
        public async Task LprJobPrinter_RetriesADirectPrintUntilThePrinterAnswers()
        {
            // Nothing listens on the free port until half a second after the direct delivery
            // starts, within the two-second retry timeout set here.
            SetSetting("directPrintRetryTimeout", "2");
            var spool = Path.Combine(folder, "lpd");
            var port = FreePort();
            Install(new JobDelivererInstaller());

            // The non-direct delivery is awaited before the direct one starts, and it fails at
            // once with ConfigError because no printer answers.
            var secure = await Deliver<LprJobPrinter>(Request(DeliveryMethod.Lpr, port, "queue1"), postScript);
            // Not awaited yet: the direct delivery keeps retrying while the printer is started
            // below.
            var direct = Deliver<LprJobPrinter>(Request(DeliveryMethod.Lpr, port, "queue1", isDirectPrint: true), postScript);
            await Task.Delay(500);
            StartPrinter("lpd_printer.py", spool, port);

            Assert.Equal(ResultCode.ConfigError, secure.ResultCode);
            Assert.Equal(ResultCode.Ok, (await direct).ResultCode);
            var job = Until(() => Directory.GetDirectories(spool).FirstOrDefault(d => !d.EndsWith(".part")));
            Assert.Equal(postScript, File.ReadAllBytes(Directory.GetFiles(job, "dfA*").Single()));
        }

        [Fact]
        public async Task IppJobPrinter_IppMonitor_CreatesTheJobAndReadsThePrintedPages()
        {
            // With IppMonitor accounting the printer's job is polled at this interval until its
            // page count is known.
            SetSetting("ippPrintMonitoringInterval", "0.2");
            var spool = Path.Combine(folder, "ipp");
            var port = StartPrinter("ipp-printer.sh", spool);
            Install(new JobDelivererInstaller());
            var request = Request(DeliveryMethod.Ipp, port, "ipp/print", DeviceAccountingType.IppMonitor);

            var result = await Deliver<IppJobPrinter>(request, postScript);

            Assert.Equal(ResultCode.Ok, result.ResultCode);
            Assert.Equal(2, result.PrintedPageCount);
            Assert.True(result.PrintedMonochrome);
            // Create-Job names no job, so the printer keeps the document as "Untitled".
            Until(() => Directory.GetFiles(spool, "*-untitled.ps").FirstOrDefault(f => File.ReadAllBytes(f).SequenceEqual(postScript)));
        }

        [Fact]
        public async Task IppJobPrinter_StoppedPrinter_GivesNotReadyToPrint()
        {
            // The IPP service below answers printer-state 5 (stopped in IPP) and does not accept
            // jobs, which gives NotReadyToPrint.
            SetSetting("securePrintDeliveryTimeout", "0.1");
            var port = StartStoppedPrinter();
            Install(new JobDelivererInstaller());

            var result = await Deliver<IppJobPrinter>(Request(DeliveryMethod.Ipp, port, "ipp/print"), postScript);

            Assert.Equal(ResultCode.NotReadyToPrint, result.ResultCode);
        }

        [Fact]
        public async Task IppsJobPrinter_DeliversOverTlsIgnoringTheCertificate()
        {
            // The printer started with the tls option has a certificate that would not validate,
            // so delivery succeeds only because certificate errors are ignored.
            SetSetting("ignoreIppsMfdCertificateErrors", "true");
            var spool = Path.Combine(folder, "ipps");
            var port = StartPrinter("ipp-printer.sh", spool, option: "tls");
            Install(new JobDelivererInstaller());

            var result = await Deliver<IppsJobPrinter>(Request(DeliveryMethod.Ipps, port, "ipp/print"), postScript);

            Assert.Equal(ResultCode.Ok, result.ResultCode);
            Until(() => Directory.GetFiles(spool, "*.ps").FirstOrDefault(f => File.ReadAllBytes(f).SequenceEqual(postScript)));
        }

        [Fact]
        public void JobDataProcessor_KeepsThePrintedJobFileOnlyWhenSavePrintedJobFilesIsSet()
        {
            // Printed job files go to this dump folder.
            var dump = Path.Combine(folder, "dump");
            SetSetting("jobDataDump", dump);
            Install(new JobDelivererInstaller());
            var processor = container.Resolve<IJobDataProcessor>();
            var jobId = Guid.NewGuid();

            // With the second argument false no file is created and null comes back.
            Assert.Null(processor.CreatePrintedJobFileIfNeeded(jobId, false, false));
            // With the second argument true and the third false, the .prn file exists only while
            // the returned object is held and is gone after it is disposed.
            using (processor.CreatePrintedJobFileIfNeeded(jobId, true, false))
            {
                Assert.Single(Directory.GetFiles(dump, $"{jobId}_*.prn"));
            }
            Assert.Empty(Directory.GetFiles(dump));
            // With both arguments true the file stays after disposal.
            using (processor.CreatePrintedJobFileIfNeeded(jobId, true, true))
            {
            }
            Assert.Single(Directory.GetFiles(dump, $"{jobId}_*.prn"));
        }

        [Fact]
        public async Task JobDataProcessor_SizeWithoutAStream_Throws()
        {
            Install(new JobDelivererInstaller());
            var processor = container.Resolve<IJobDataProcessor>();
            // Port 0 is never connected to: both calls below throw before any delivery.
            var request = Request(DeliveryMethod.Lpr, 0);
            var job = new Job(new JobInfo { Id = request.PrintJob.JobGuid }, new MemoryStream(postScript));

            // A null output stream throws ArgumentNullException both when generating the data and
            // when choosing the sending method.
            await Assert.ThrowsAsync<ArgumentNullException>(() => processor.GeneratePrintedJobDataToStream(request, job, null, null));
            Assert.Throws<ArgumentNullException>(() =>
                processor.GetDataSendingMethod(request, job, true, false, null, new JobDeliveryProgressSource(postScript.Length)));
        }

        // As JobDeliverer does: the printer chosen by the factory is initialized, gets the data, finishes and is released.
        private async Task<PrinterActionResult> Deliver<TPrinter>(PrintRequest request, byte[] data, long? jobSize = null)
        {
            // The printer type is asserted inside the try, so a wrong type still disposes and
            // releases the printer.
            var factory = container.Resolve<IJobPrinterFactory>();
            var printer = factory.Create(request);
            try
            {
                Assert.IsType<TPrinter>(printer);
                var initialize = await printer.Initialize(request, jobSize);
                // A failed Initialize is returned as the result, without sending data or calling
                // Finish; finally still cleans up.
                if (initialize.ResultCode != ResultCode.Ok)
                {
                    return initialize;
                }

                // The data is split at byte 20, so delivery is exercised over more than one
                // buffer.
                await printer.PrintBuffer(data.Take(20).ToArray());
                await printer.PrintBuffer(data.Skip(20).ToArray());
                return await printer.Finish();
            }
            finally
            {
                printer.Dispose();
                factory.Release(printer);
            }
        }

        private static PrintRequest Request(DeliveryMethod method, int port, string queue = "",
            DeviceAccountingType accounting = DeviceAccountingType.None, bool isDirectPrint = false)
        {
            // The title Quarterly report and the user alice are what the LPR control file
            // assertions look for; the Monochrome tag goes with the PrintedMonochrome check.
            var printJob = new PrintJob(1, Guid.NewGuid(), "Quarterly report", Guid.NewGuid(), new FinishingOptions(), new VendorSpecifics());
            var printer = new Printer("127.0.0.1", port, PrinterVendor.Unknown, method, "Printer", "Office", accounting, "utf-8", queue,
                new[] { Tag.Monochrome });
            return new PrintRequest("request", printJob, new User("alice", "Alice"), printer, false, null, isDirectPrint);
        }

        // Stands in for a device whose IPP service reports it is stopped (ippeveprinter can't).
        private int StartStoppedPrinter()
        {
            // Every request gets successful-ok with the charset and natural-language attributes,
            // printer-state 5 and printer-is-accepting-jobs false, whatever operation was asked
            // for.
            var port = FreePort();
            Serve($"http://127.0.0.1:{port}/", context =>
            {
                // Result and Wait block because the handler runs synchronously.
                var request = IppMessage.Parse(context.Request.InputStream).Result;
                var response = new IppMessage { StatusCode = IppStatusCode.SuccessfulOk, RequestId = request.RequestId };
                response.OperationAttributes.Add(new IppAttribute(IppTag.Charset, "attributes-charset", "utf-8"));
                response.OperationAttributes.Add(new IppAttribute(IppTag.NaturalLanguage, "attributes-natural-language", "en"));
                response.PrinterAttributes.Add(new IppAttribute(IppTag.Enum, "printer-state", 5));
                response.PrinterAttributes.Add(new IppAttribute(IppTag.Boolean, "printer-is-accepting-jobs", false));
                context.Response.ContentType = "application/ipp";
                response.Serialize(context.Response.OutputStream).Wait();
            });
            return port;
        }

        // A pass-through to a printer stand-in that keeps what the spooler sends.
        private int Relay(int printerPort, Stream sent)
        {
            // Port 0 lets the system pick a free port, which is returned for the spooler to
            // connect to.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                using (var spooler = await listener.AcceptTcpClientAsync())
                using (var printer = new TcpClient())
                {
                    // Only one connection is relayed: listening stops once the spooler has
                    // connected.
                    listener.Stop();
                    await printer.ConnectAsync(IPAddress.Loopback, printerPort);
                    // Both directions are pumped, but only the spooler's bytes are kept; the
                    // printer's replies are copied to Stream.Null.
                    await Task.WhenAll(Pump(spooler, printer, sent), Pump(printer, spooler, Stream.Null));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Copies until the sender closes its side (a read of 0), writing each chunk to copy before
        /// forwarding it.
        /// </summary>
        private static async Task Pump(TcpClient from, TcpClient to, Stream copy)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = await from.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                copy.Write(buffer, 0, read);
                await to.GetStream().WriteAsync(buffer, 0, read);
            }

            // Shuts down only the sending side, so the far end sees end of data while its replies
            // can still flow back.
            to.Client.Shutdown(SocketShutdown.Send);
        }
    }
}
