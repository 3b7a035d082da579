/*
 * Tests the job modifier end to end, as the spooler runs it. Each print stores the job's bytes in
 * the job store and opens them again. It then passes them with a PrintRequest to
 * IJobDeliverer.Print, awaits the attempt's Printing task and reads the file the loopback RAW
 * printer saved for that connection. The printer starts at most once per test, on first use of
 * PrinterPort. ReadPrinted keeps a list of spool files already read, so each call returns the next
 * new one, and the order of Print calls decides which output each call gets. Jobs go to and from
 * bytes as Latin-1, so every char from 0 to 255 maps to one byte and back. The last test reads a
 * stored job through the web API under several authorization schemes instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Common;
using Contracts;
using JobDeliverer;
using JobModifier;
using JobStores;
using RemoteProxies;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs modified and delivered as the spooler does it: IJobDeliverer.Print with the modifier JobModifierSelector
    /// chooses, the job in a real job store and the RAW printer stand-in (stubs/printers) on a free loopback port.
    /// </summary>
    public class JobModifierTests : RemoteProxiesTestBase
    {
        /// <summary>
        /// The PJL universal exit language sequence. The test jobs and the expected outputs wrap
        /// their PJL headers and EOJ lines with it.
        /// </summary>
        private const string uel = "\x1b%-12345X";
        /// <summary>
        /// A PostScript body that already carries accounting and user lines for another user, plus
        /// a NumCopies of 1, so the vendor tests can check what is rewritten, added or removed.
        /// Everything from showpage on must reach the printer unchanged.
        /// </summary>
        private const string body = "%!PS-Adobe-3.0\n%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,bob\"\n%%XRXend\n%%BeginProlog\n" +
            " () (0) (200001010000) {setuserinfo} stopped\n%%BeginResource: procset\n%%EndResource\n%%EndProlog\n%%BeginSetup\n" +
            "<</NumCopies 1>> setpagedevice\n%%EndSetup\n\t<</TSBPrivate (DSSC PRINT USERLOGIN=bob) >> setpagedevice\nshowpage\n%%EOF\n" +
            uel + "@PJL EOJ\n" + uel;
        /// <summary>
        /// A full PJL-wrapped PostScript job whose header already holds a job name, user and
        /// stapling settings for another user and title. The family test's ! strings check that
        /// some of these lines are gone after modification.
        /// </summary>
        private const string pjlJob = uel + "@PJL JOB NAME=\"Draft\"\n@PJL SET USERNAME=\"bob\"\n@PJL SET JOBNAME=\"Draft\"\n@PJL SET JOBBUNDLEPRINTSIDE=OUTSIDE\n" +
            "@PJL COMMENT DSSC PRINT USERLOGIN=bob\n@PJL SET PROCESSINGACTION=APPEND\n@PJL SET PROCESSINGTYPE=\"STAPLING\"\n" +
            "@PJL SET PROCESSINGOPTION=\"NONE\"\n@PJL SET PROCESSINGBOUNDARY=MOPY\n@PJL ENTER LANGUAGE=POSTSCRIPT\n" + body;
        /// <summary>
        /// A minimal PDF, compared byte for byte with the printer output wherever the PDF is
        /// expected unchanged.
        /// </summary>
        private const string pdf = "%PDF-1.4\n1 0 obj << >> endobj\n%%EOF\n";
        /// <summary>
        /// Latin-1 maps each byte 0 to 255 to the char of the same value and back, so binary
        /// payloads survive the string/byte round trip in AddJob and ReadPrinted.
        /// </summary>
        private static readonly Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
        /// <summary>
        /// All 256 char values. Appended after the XPS and PCL XL headers, it proves that the
        /// payload after a header passes through byte for byte.
        /// </summary>
        private static readonly string binary = new string(Enumerable.Range(0, 256).Select(i => (char)i).ToArray());

        /// <summary>
        /// The folder where the RAW printer saves one .prn file per connection. ReadPrinted looks
        /// for new files in it.
        /// </summary>
        private readonly string spool;
        /// <summary>
        /// Spool files already returned. StartPrinter adds the port probe's file first, so the
        /// first job's output is never mistaken for it.
        /// </summary>
        private readonly List<string> printed = new List<string>();
        /// <summary>
        /// Zero until PrinterPort starts the printer and caches its port here.
        /// </summary>
        private int printerPort;
        /// <summary>
        /// Created on the first GetJobData call and reused after that.
        /// </summary>
        private System.Net.Http.HttpClient webApi;

        public JobModifierTests()
        {
            spool = Path.Combine(folder, "raw");
        }

        /// <summary>
        /// Each row groups vendors that must give the same result from the same finishing options,
        /// followed by strings the output must contain. The job number 42, the user name, full
        /// name, title and the vendor specifics RC7 and KM1 all come from Request, which is why
        /// they appear in the expected strings.
        /// </summary>
        public static IEnumerable<object[]> VendorFamilies => new[]
        {
            Family(new[] { PrinterVendor.Konica, PrinterVendor.Nrg, PrinterVendor.Kyocera, PrinterVendor.Lanier },
                new FinishingOptions { Binding = Binding.Left, Punching = Punching.JP2EU2, Stapling = Stapling.Left, Folding = Folding.Trifold },
                "@PJL SET JOBNAME=\"Report\"\n", "@PJL SET KMCERTFLEXSTING1=\"alice\"\n", "@PJL SET KMCERTFLEXSTING2=\"Alice A\"\n",
                "@PJL SET DRIVERJOBID=\"KM1\"\n", "@PJL SET PUNCHNUM=2\n", "@PJL SET FINISH=LEFT1POINT\n", "@PJL SET FOLDING=LETTERFOLDIN\n",
                "@PJL SET BINDING=LEFT\n", "!JOBNAME=\"Draft\""),
            Family(new[] { PrinterVendor.Obrefen }, new FinishingOptions(),
                "@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,alice\";\n", "@PJL XJAUSERNAME=\"alice\"\n",
                "@PJL XJAFILENAME=\"Report\"\n", "%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,alice\n",
                "%%OID_ATT_ACCOUNTING_INFORMATION \"alice|42\"\n%%XRXend\n"),
            Family(new[] { PrinterVendor.FujiObrefen, PrinterVendor.FujiFilmBi, PrinterVendor.Itt, PrinterVendor.Ikon }, new FinishingOptions(),
                "@PJL SET JOBNAME=\"Report\"\n", "@PJL SET JOBATTR=\"@JOAU=alice\"\n", "@PJL SET JOBATTR=\"@DAID=42\"\n",
                "@PJL COMMENT DNAME=\"Report\"\n@PJL ENTER"),
            Family(new[] { PrinterVendor.Toshiba, PrinterVendor.InfoPrint, PrinterVendor.IBM }, new FinishingOptions { ForceBw = true },
                "@PJL JOB NAME=\"Report__42\"\n", "@PJL COMMENT DSSC PRINT USERLOGIN=alice\n", "@PJL COMMENT DSSC PRINT RENDERMODE=\"GRAYSCALE\"\n",
                "\t<</XXTSBPrivate (DSSC PRINT USERLOGIN=\"alice\") >> setpagedevice\n"),
            Family(new[] { PrinterVendor.Sharp },
                new FinishingOptions { Binding = Binding.LongEdge, Stapling = Stapling.PortLeft, Punching = Punching.JP3EU3, Folding = Folding.Trifold },
                "@PJL JOB NAME=\"42__Report\"\n", "@PJL SET USERNAME=\"Alice A\"\n", "@PJL SET PCLOGINID=\"alice\"\n", "@PJL SET JOBSTAPLE=STAPLEBOTH\n",
                "@PJL SET PUNCH-NUMBER=THREE\n", "@PJL SET BINDING=RIGHTEDGE\n", "@PJL SET FOLD=\"#2%0$1\"\n",
                "@PJL SET JOBBUNDLE=OFF\n", "@PJL SET JOBBUNDLEPRINTSIDE=OUTSIDE\n"),
            Family(new[] { PrinterVendor.Ricoh },
                new FinishingOptions { Stapling = Stapling.Top, Punching = Punching.EU4EU4, Folding = Folding.ZFold, Binding = Binding.ShortEdge },
                "@PJL SET USERCODE=\"RC7\"\n", "@PJL SET STAPLE=TOP2PORT\n", "@PJL SET PUNCHHOLE=EU4\n", "@PJL SET FOLD=ZRIGHT\n",
                "@PJL SET BINDING=SHORTEDGE\n", "%%BeginProlog\n () (RC7) ("),
            Family(new[] { PrinterVendor.RicohOemSop }, new FinishingOptions(),
                "@PJL SET AUTHENTICATIONUSERNAME=\"alice|42\"\n", "@PJL SET USERCODE=\"0\"\n"),
            Family(new[] { PrinterVendor.Samsung }, new FinishingOptions(),
                "@PJL SET HOLD=OFF\n", "@PJL SET USERNAME=\"alice\"\n", "@PJL SET JOBNAME=\"Report__42\"\n", "@PJL SET COMMENT DOCNAME=\"Report\"\n"),
            Family(new[] { PrinterVendor.Lexmark, PrinterVendor.LexmarkOemSop }, new FinishingOptions { ForceBw = true },
                "@PJL LJOBINFO USERID = \"alice\" HOSTID = \"SafeQ\"\n", "@PJL SET USERNAME=\"alice\"\n", "@PJL SET JOBNAME=\"42\"\n",
                "@PJL SET LCOLORMODEL=BLACK\n"),
            Family(new[] { PrinterVendor.Hp },
                new FinishingOptions { Stapling = Stapling.TopLeft, Punching = Punching.TopLeft, Folding = Folding.Folding_C, Binding = Binding.LongEdge },
                "@PJL SET USERNAME=\"alice\"\n", "@PJL SET JOBATTR=\"JobAcct1=alice\"\n",
                "@PJL SET PROCESSINGTYPE=\"STAPLING\"\n@PJL SET PROCESSINGOPTION=\"LEFT_1PT_ANGLED\"\n@PJL SET PROCESSINGBOUNDARY=MOPY\n",
                "@PJL SET PROCESSINGTYPE=\"PUNCH\"\n@PJL SET PROCESSINGOPTION=\"LEFT_2PT_DIN\"\n", "@PJL SET PROCESSINGOPTION=\"C_IN_TOP\"\n",
                "@PJL SET BINDING=\"LONGEDGE\"\n", "!PROCESSINGOPTION=\"NONE\""),
            Family(new[] { PrinterVendor.Epson }, new FinishingOptions { CopiesCount = 3 },
                "@PJL JOB NAME=\"42__Report\"\n", "@PJL SET JOBATTR=\"JobAcct1=alice\"\n", "<</NumCopies 3\n%%EndSetup"),
            Family(new[] { PrinterVendor.Bsi }, new FinishingOptions(),
                "@PJL SET USERNAME=\"alice\"\n", "@PJL SET LOGINUSER=\"alice\"\n", "@PJL SET QTY=1\n"),
            Family(new[] { PrinterVendor.Brother }, new FinishingOptions(),
                "@PJL SET USERNAME=\"alice\"\n", "@PJL SET LOGINUSER=\"alice\"\n", "!USERNAME=\"bob\""),
        };

        /// <summary>
        /// Packs one theory row in the parameter order of the family test.
        /// </summary>
        private static object[] Family(PrinterVendor[] vendors, FinishingOptions options, params string[] expected) =>
            new object[] { vendors, options, expected };

        // A small buffer, so that every job crosses many buffers; "!" marks what must be gone.
        [Theory]
        [MemberData(nameof(VendorFamilies))]
        public async Task VendorFamily_UserTitleAndFinishingReachThePrinterInTheHeader(PrinterVendor[] vendors, FinishingOptions options, string[] expected)
        {
            SetSetting("bufferSize", "64");
            InstallSpooler();

            // Each vendor prints a new job with a fresh GUID, and each Print reads the next spool
            // file, so the vendors' outputs never mix.
            foreach (var vendor in vendors)
            {
                var (result, output) = await Print(Request(vendor, options), pjlJob, JobLanguage.PostScript);

                Assert.Equal(ResultCode.Ok, result.ResultCode);
                // For every family, the rewritten header opens with a bare @PJL line right after
                // the exit sequence, ahead of the original JOB line.
                Assert.StartsWith(uel + "@PJL\n@PJL ", output);
                // Only the tail from showpage on is compared, because the expected strings show
                // that the prolog and setup lines may be changed for some vendors.
                Assert.EndsWith(body.Substring(body.IndexOf("showpage")), output);
                foreach (var text in expected)
                {
                    if (text.StartsWith("!"))
                        Assert.DoesNotContain(text.Substring(1), output);
                    else
                        Assert.Contains(text, output);
                }
            }
        }

        // A title and a user name with quotes, and a job with no vendor specifics: the header stays well formed.
        [Theory]
        [InlineData(PrinterVendor.Samsung, "@PJL SET COMMENT DOCNAME=\"Q3 final\"\n", "@PJL SET COMMENT USERNAME=\"alice A\"\n",
            "@PJL SET COMMENT \"Username: alice A\"\n")]
        [InlineData(PrinterVendor.Sharp, "@PJL JOB NAME=\"42__Q3 final\"\n")]
        [InlineData(PrinterVendor.Lexmark, "@PJL LJOBINFO USERID = \"alice A\" HOSTID = \"SafeQ\"\n")]
        [InlineData(PrinterVendor.Ricoh, "@PJL SET USERCODE=\"\"\n", "%%BeginProlog\n () () (")]
        public async Task QuotedTitleAndUserName_AndNoVendorSpecifics_KeepTheHeaderWellFormed(PrinterVendor vendor, params string[] expected)
        {
            InstallSpooler();
            // Built by hand to get a title and a user name containing double quotes and null
            // vendor specifics, while reusing Request's printer for the vendor and port. The
            // expected rows show the quotes are dropped (the title becomes Q3 final) and an empty
            // user code is written.
            var request = new PrintRequest("request", new PrintJob(42, Guid.NewGuid(), "Q3 \"final\"", Guid.NewGuid(), new FinishingOptions(), null),
                new User("alice \"A\"", "Alice A"), Request(vendor).Printer);

            var (result, output) = await Print(request, pjlJob, JobLanguage.PostScript);

            Assert.Equal(ResultCode.Ok, result.ResultCode);
            foreach (var text in expected)
            {
                Assert.Contains(text, output);
            }
        }

        [Fact]
        public async Task ForceBasicAndPjlReplace_AddTheBasicGroupsAndTheReplacements()
        {
            InstallSpooler();
            // With an unknown vendor, ForceBasic adds the generic groups. Side gives duplex and
            // binding, ForceBw gives the render mode, and CopiesCount gives both COPIES and QTY,
            // as the assert loop lists.
            var options = new FinishingOptions
            {
                ForceBasic = true, Side = SideFinishingOption.DuplexTopBottom, ForceBw = true, CopiesCount = 2,
                PjlReplace = new[]
                {
                    new PjlReplace { Find = "SET JOBNAME", Replace = "@PJL SET JOBNAME=\"Replaced\"" },
                    new PjlReplace { Find = "SET HOLD", Replace = "@PJL SET HOLD=ON", AddWhenNotFound = true },
                    new PjlReplace { Find = "SET NOTTHERE", Replace = "@PJL SET NOTTHERE=1" }
                }
            };

            var (_, output) = await Print(Request(PrinterVendor.Unknown, options), pjlJob, JobLanguage.PostScript);

            foreach (var text in new[] { "DUPLEX=ON\n", "BINDING=LONGEDGE\n", "RENDERMODE=GRAYSCALE\n", "COPIES=2\n", "QTY=2\n", "JOBNAME=\"Replaced\"\n", "HOLD=ON\n" })
            {
                // The newline and @PJL SET prefix make each expected value a whole header line,
                // not a fragment of another line.
                Assert.Contains("\n@PJL SET " + text, output);
            }
            Assert.DoesNotContain("NOTTHERE", output);
            // ForceBasic also defines PostScript flags for duplex, simplex and gray. The space
            // before each newline is part of the expected text.
            Assert.Contains("/NNForceDuplex true def \n/NNForceSimplex false def \n/NNForceGray true def \n", output);
            // The original body has no such sequence, so this shows that text ending in
            // %%EndResource was inserted ahead of %%BeginProlog.
            Assert.Contains("%%EndResource\n\n%%BeginProlog\n", output);
        }

        [Fact]
        public async Task PdfJob_GetsPjlWhereNeeded_IsDeliveredWhole_AndItsPageRangeIsRefusedByTheLicence()
        {
            InstallSpooler();

            // Three PDF prints run in a row, and each reads its own spool file in turn.
            var (withPjl, pjlOutput) = await Print(Request(PrinterVendor.Brother), pdf, JobLanguage.PDF);
            var (whole, wholeOutput) = await Print(Request(PrinterVendor.Unknown), pdf, JobLanguage.PDF);
            var pageRange = new FinishingOptions { PageRange = new PageRange { First = 1, Last = 1 } };
            var (refused, refusedOutput) = await Print(Request(PrinterVendor.Unknown, pageRange), pdf, JobLanguage.PDF);

            Assert.Equal((ResultCode.Ok, ResultCode.Ok), (withPjl.ResultCode, whole.ResultCode));
            // For this vendor the PDF is wrapped in a PJL JOB header with the user lines and ENTER
            // LANGUAGE=PDF, then EOJ between two exit sequences.
            Assert.Equal(uel + "@PJL JOB\n@PJL SET USERNAME=\"alice\"\n@PJL SET LOGINUSER=\"alice\"\n@PJL ENTER LANGUAGE=PDF\n" + pdf +
                         uel + "@PJL EOJ\n" + uel, pjlOutput);
            // An unknown vendor with default finishing gets the PDF exactly as stored, with no PJL
            // added.
            Assert.Equal(pdf, wholeOutput);
            // A page range on a PDF fails with ConfigError and a licence message.
            Assert.Equal(ResultCode.ConfigError, refused.ResultCode);
            Assert.Contains("license", refused.Message);
            // The printer was reached, so the connection left a file, but the refused job sent no
            // bytes into it.
            Assert.Equal("", refusedOutput);
        }

        [Fact]
        public async Task XcptModifier_ModifiesAnXpsJobsXcpt_AndAddsOneToAPdfJobForObrefen()
        {
            InstallSpooler();
            // An XPS job whose PJL header carries an XCPT ticket with one copy, followed by a
            // ZIP-style payload holding every byte value.
            var xps = uel + "@PJL JOB\n@PJL XCPT <?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                      "@PJL XCPT <xpif version=\"1.0\" cpss-version=\"2.05\" xml:lang=\"en\">\n@PJL XCPT <job-template-attributes>\n" +
                      "@PJL XCPT <copies syntax=\"integer\">1</copies>\n@PJL XCPT </job-template-attributes>\n@PJL XCPT </xpif>\n" +
                      "@PJL ENTER LANGUAGE=XPS\nPK" + binary;
            var options = new FinishingOptions { CopiesCount = 3, Side = SideFinishingOption.TwoSidedShortEdge, Stapling = Stapling.OneLeft };

            var (_, xpsOutput) = await Print(Request(PrinterVendor.Obrefen, options), xps, JobLanguage.XPS);
            var (_, pdfOutput) = await Print(Request(PrinterVendor.Obrefen), pdf, JobLanguage.PDF);

            // The XML declaration now says utf-8 where the input said UTF-8, which shows the
            // ticket itself was rewritten.
            Assert.StartsWith(uel + "@PJL JOB\n@PJL XCPT <?xml version=\"1.0\" encoding=\"utf-8\"?>\n@PJL XCPT <xpif ", xpsOutput);
            Assert.Contains("@PJL XCPT <copies syntax=\"integer\">3</copies>\n", xpsOutput);
            Assert.Contains("@PJL XCPT <sides syntax=\"keyword\">two-sided-short-edge</sides>\n", xpsOutput);
            Assert.Contains("@PJL XCPT <finishings syntax=\"1setOf\"><value syntax=\"enum\">20</value></finishings>\n", xpsOutput);
            Assert.Contains("<job-accounting-user-id syntax=\"name\" xml:space=\"preserve\">alice</job-accounting-user-id>\n", xpsOutput);
            // Splitting on <copies and skipping the first piece leaves one piece per occurrence.
            // So exactly one copies element exists: the old one was replaced, not duplicated.
            Assert.Single(xpsOutput.Split(new[] { "<copies" }, StringSplitOptions.None).Skip(1));
            Assert.EndsWith("@PJL ENTER LANGUAGE=XPS\nPK" + binary, xpsOutput);
            // The PDF job has no ticket, so for this vendor one is created with a DOCTYPE line,
            // and the job is wrapped in PJL with EOJ at the end.
            Assert.StartsWith(uel + "@PJL JOB\n@PJL XCPT <?xml version=\"1.0\" encoding=\"utf-8\"?>\n@PJL XCPT <!DOCTYPE xpif SYSTEM \"xpif-v02052.dtd\">\n", pdfOutput);
            // The account id is the job number 42 from Request.
            Assert.Contains("@PJL XCPT <job-account-id syntax=\"name\" xml:space=\"preserve\">42</job-account-id>\n", pdfOutput);
            Assert.EndsWith("@PJL ENTER LANGUAGE=PDF\n" + pdf + uel + "@PJL EOJ\n" + uel, pdfOutput);
        }

        [Fact]
        public async Task PclXlJob_GoesThroughTheParserWithItsHeaderModified()
        {
            InstallSpooler();
            // A PCL XL job whose PJL header names another user, followed by the stream header line
            // and the binary payload.
            var job = uel + "@PJL JOB\n@PJL SET USERNAME=\"bob\"\n@PJL ENTER LANGUAGE=PCLXL\n) HP-PCL XL;2;0\n" + binary;

            var (result, output) = await Print(Request(PrinterVendor.Hp), job, JobLanguage.PCLXL);

            Assert.Equal(ResultCode.Ok, result.ResultCode);
            // The user line is replaced and the job name and accounting lines are added.
            // Everything after ENTER LANGUAGE arrives unchanged.
            Assert.Equal(uel + "@PJL JOB\n@PJL SET USERNAME=\"alice\"\n@PJL SET JOBNAME=\"42\"\n@PJL SET JOBATTR=\"JobAcct1=alice\"\n" +
                         "@PJL ENTER LANGUAGE=PCLXL\n) HP-PCL XL;2;0\n" + binary, output);
        }

        [Fact]
        public async Task Print_SavesTheTicket_FollowsOverrideDeliveryUrlTo_AndStopsWhenCanceled()
        {
            SetSetting("saveTickets", "true");
            SetSetting("jobDataDump", Path.Combine(folder, "dump"));
            InstallSpooler();
            // The override points at the running printer, so delivery still reaches it even though
            // the request below names port 1.
            SetSetting("overrideDeliveryUrlTo", $"raw://127.0.0.1:{PrinterPort}");
            // Port 1 is not the printer's port, so getting the PDF back proves the override URL
            // was used.
            var request = Request(PrinterVendor.Unknown, port: 1);
            var progress = new JobDeliveryProgressSource(pdf.Length);
            // Canceled before any print starts, and passed only to the second print.
            progress.Cancel();

            var (overridden, output) = await Print(request, pdf, JobLanguage.PDF);
            // The printer gets a connection but no bytes, and the result is Canceled.
            var (canceled, canceledOutput) = await Print(Request(PrinterVendor.Unknown), pdf, new[] { JobLanguage.PDF }, progress);
            // A scheme with no backend makes delivery fail with ConfigError and names the scheme
            // in the message.
            SetSetting("overrideDeliveryUrlTo", "ftp://127.0.0.1:21");
            var (invalid, _) = await Print(Request(PrinterVendor.Unknown), pdf, JobLanguage.PDF);

            Assert.Equal((ResultCode.Ok, pdf), (overridden.ResultCode, output));
            // With saveTickets on, the dump folder receives a file named after the job GUID with a
            // .printRequest extension, and it holds the user name in quotes.
            Assert.Contains("\"alice\"", File.ReadAllText(Path.Combine(folder, "dump", request.PrintJob.JobGuid + ".printRequest")));
            Assert.Equal((ResultCode.Canceled, ""), (canceled.ResultCode, canceledOutput));
            Assert.Equal(ResultCode.ConfigError, invalid.ResultCode);
            Assert.Contains("Unknown backend [ftp]", invalid.Message);
        }

        [Fact]
        public async Task HttpJobData_GivesTheOwnerTheModifiedJob_AndRefusesOthers()
        {
            // Fake remote services. Card 1234 authenticates as the job's owner and any other card
            // as a non-owner. Only the password secret succeeds. userIsJobOwner is true for the
            // owner's user name only.
            StartController("127.0.0.1", services =>
            {
                services.Register<UserCredentials, AuthenticationResult>("AuthenticationService.AuthenticateByCardNumber",
                    credentials => new AuthenticationResult(AuthenticationStatus.Ok, 1, credentials.CardNumber == "1234" ? "alice" : "bob"));
                services.Register<UserCredentials, AuthenticationResult>("AuthenticationService.AuthenticateUserByUsernameAndPassword",
                    credentials => new AuthenticationResult(credentials.Password == "secret" ? AuthenticationStatus.Ok : AuthenticationStatus.Invalid, 1, credentials.UserName));
                services.Register<Dictionary<string, string>, bool>("JobService.userIsJobOwner", request => request["username"] == "alice");
            });
            InstallSpooler();
            // The server proxy must start successfully before the web API requests below.
            Assert.True(await container.Resolve<IServerProxy>().Start());
            var jobId = await AddJob(new JobInfo { Title = "Report", JobLanguages = new[] { JobLanguage.PostScript } }, latin1.GetBytes(body));

            // The owner gets the stored bytes by card and by user:password alike.
            Assert.Equal((HttpStatusCode.OK, body), await GetJobData(jobId, "Card", "1234"));
            Assert.Equal((HttpStatusCode.OK, body), await GetJobData(jobId, "Password", "alice:secret"));
            // A snapshot of the temp .tmp files, so the refused request below can be checked to
            // leave no new temporary file behind.
            var temporaryFiles = Directory.GetFiles(Path.GetTempPath(), "*.tmp");
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetJobData(jobId, "Card", "5678")).Item1);
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "*.tmp").Except(temporaryFiles));
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetJobData(jobId, "Password", "alice:wrong")).Item1);
            // The Basic scheme is refused even with the correct password.
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetJobData(jobId, "Basic", "alice:secret")).Item1);
            // An unknown job id gives NotFound rather than Unauthorized for the owner's card.
            Assert.Equal(HttpStatusCode.NotFound, (await GetJobData(Guid.NewGuid(), "Card", "1234")).Item1);
        }

        private void InstallSpooler()
        {
            // Installs the store, delivery and modifier components. Initialize must succeed before
            // AddJob writes into the store.
            Install(new RemoteProxiesInstaller(), new JobStoreInstaller(), new JobDelivererInstaller(), new JobModifierInstaller());
            Assert.True(container.Resolve<IJobStore>().Initialize());
        }

        private PrintRequest Request(PrinterVendor vendor, FinishingOptions options = null, int port = 0)
        {
            // Job number 42, a fresh job GUID per call, and vendor specifics RC7 and KM1 that
            // later appear in vendor headers.
            var printJob = new PrintJob(42, Guid.NewGuid(), "Report", Guid.NewGuid(), options ?? new FinishingOptions(), new VendorSpecifics("RC7", "KM1"));
            // A port of 0 means the lazily started RAW printer; any other port is used as given.
            var printer = new Printer("127.0.0.1", port == 0 ? PrinterPort : port, vendor, DeliveryMethod.Raw, "Printer", "Office",
                DeviceAccountingType.None, "utf-8", "", new Tag[0]);
            var user = new User("alice", "Alice A");
            return new PrintRequest("request", printJob, user, printer);
        }

        private Task<(PrintResult, string)> Print(PrintRequest request, string job, params JobLanguage[] languages) =>
            Print(request, job, languages, null);

        // As SpoolerService does: the job's info and data from the job store, printed by IJobDeliverer; what the
        // printer received when it was reached.
        private async Task<(PrintResult, string)> Print(PrintRequest request, string job, JobLanguage[] languages,
            JobDeliveryProgressSource progress)
        {
            var jobStore = container.Resolve<IJobStore>();
            // Size is the char count, which equals the byte count under Latin-1.
            var jobInfo = new JobInfo { Id = request.PrintJob.JobGuid, Title = "Report", Size = job.Length, JobLanguages = languages };
            await AddJob(jobInfo, latin1.GetBytes(job));
            // The data stream stays open until Printing completes, because that task is awaited
            // inside the using.
            using (var data = jobStore.Open(jobInfo.Id))
            {
                // A new progress source sized to the job is used unless the caller passes one.
                var attempt = await container.Resolve<IJobDeliverer>().Print(request, new Job(jobInfo, data), progress ?? new JobDeliveryProgressSource(job.Length));
                var result = await attempt.Printing;
                // A spool file is read only when the attempt reached the printer. Otherwise the
                // output is null, and no read waits for a file that will not come.
                return (result, attempt.IsPrinterAvailable ? ReadPrinted() : null);
            }
        }

        /// <summary>
        /// Starts the printer on first use and stores its port, so later reads skip the start.
        /// </summary>
        private int PrinterPort => printerPort != 0 ? printerPort : printerPort = StartPrinter();

        // The printer's first file is the one of the port probe.
        private int StartPrinter()
        {
            var port = StartPrinter("raw_printer.py", spool);
            ReadPrinted();
            return port;
        }

        // The next file the RAW printer saved (one per connection).
        private string ReadPrinted()
        {
            // The lambda gives null while the spool folder is missing or has no unseen .prn file.
            // Until is handed it to wait for one.
            var file = Until(() => Directory.Exists(spool) ? Directory.GetFiles(spool, "*.prn").Except(printed).FirstOrDefault() : null);
            // Recorded so that the next call skips this file.
            printed.Add(file);
            return latin1.GetString(File.ReadAllBytes(file));
        }

        private async Task<(HttpStatusCode, string)> GetJobData(Guid jobId, string scheme, string credentials)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"JobData/{jobId}");
            // The credential text, whether user:password or a card number, is UTF-8 encoded and
            // then Base64 encoded for every scheme, including Card and Password.
            request.Headers.Authorization = new AuthenticationHeaderValue(scheme, Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            var response = await (webApi ??= StartWebApi()).SendAsync(request);
            // Decoded as Latin-1 so the result compares directly with the body string.
            return (response.StatusCode, latin1.GetString(await response.Content.ReadAsByteArrayAsync()));
        }
    }
}
