/*
 * Builds a print request for offline mode. It loads the stored list of recently used printers,
 * moves printers reported unavailable to the end, lets the user pick one through the UI proxy, and
 * wraps the choice in a PrintRequest with job id 0. PersistLastUsedPrinter adds to the same file,
 * so there is nothing to choose from until a printer has been stored. A static semaphore shared by
 * all instances serializes reads and writes of that file, and failures are logged and become a
 * null request or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using JobReceiver;
using NLog;
using RemoteProxies;
using Ymq;

namespace Services
{
  public class OfflinePrinter : IOfflinePrinter, IDisposable
  {
    public OfflinePrinter(IConfiguration configuration, RicohConnector ricohConnector,
                          IUiProxy uiProxy, IDataSerializer serializer)
    {
      this.configuration = configuration;
      this.ricohConnector = ricohConnector;
      this.uiProxy = uiProxy;
      this.serializer = serializer;
    }


    public async Task<PrintRequest> GetPrintRequest(JobTicket jobTicket, List<Printer> unavailablePrinters,
                                                    string jobInfoReceivedUserName)
    {
      // Declared outside the try so the catch block can name the chosen printer, or write
      // "unknown" if the failure came before a choice.
      Printer printer = null;

      try
      {
        logger.Info($"Starting offline print for job [{jobTicket}].");

        var printers = await GetLastUsedPrinters().ConfigureAwait(false);
        if (!printers.Any())
        {
          logger.Error(
            $"Failed to print job [{jobTicket}] in offline mode. No printer persisted in file [{configuration.LastUsedPrintersFileName}].");
          return null;
        }

        printers = MoveUnavailablePrintersLast(printers, unavailablePrinters);

        printer = await uiProxy.GetOfflinePrinter(jobInfoReceivedUserName, printers).ConfigureAwait(false);
        if (printer == null)
        {
          logger.Info("User rejected offline printing.");
          return null;
        }

        var vendorSpecifics = await GetVendorSpecifics(printer, jobTicket).ConfigureAwait(false);

        var job = new PrintJob(offlineJobId, jobTicket.JobGuid, jobTicket.JobTitle, configuration.SpoolerId,
                               new FinishingOptions(), vendorSpecifics);
        var user = new User(jobTicket.UserName, jobTicket.UserName);
        return new PrintRequest(Guid.NewGuid().ToString(), job, user, printer, true, null);
      }
      catch (Exception exception)
      {
        logger.ErrorWithDump(exception,
                             $"Failed to print job [{jobTicket}] in offline mode on printer [{printer?.ToString() ?? "unknown"}].", configuration.DumpMemoryOnCrash);
        return null;
      }
    }


    /// <summary>
    /// Except compares with Printer equality and also drops duplicates; then every unavailable
    /// printer is appended in its given order, even ones not in the stored list, so [A,B,C] with
    /// unavailable [B,X] gives [A,C,B,X].
    /// </summary>
    private List<Printer> MoveUnavailablePrintersLast(List<Printer> printers, List<Printer> unavailablePrinters)
    {
      var availablePrinters = printers.Except(unavailablePrinters).ToList();
      availablePrinters.AddRange(unavailablePrinters);

      return availablePrinters;
    }


    private async Task<VendorSpecifics> GetVendorSpecifics(Printer printer, JobTicket jobTicket)
    {
      // Only printers of this one vendor need a user id from the connector; every other printer
      // gets null vendor specifics.
      if (printer.Vendor != PrinterVendor.Ricoh) return null;

      var userId = await ricohConnector.GetUserId(jobTicket, printer).ConfigureAwait(false);

      return new VendorSpecifics(userIdHolder: userId);
    }


    private async Task<List<Printer>> GetLastUsedPrinters()
    {
      await printerPersistingSemaphore.WaitAsync().ConfigureAwait(false);
      try
      {
        if (!File.Exists(configuration.LastUsedPrintersFileName))
        {
          return new List<Printer>();
        }

        logger.Debug($"Loading last used printers from file [{configuration.LastUsedPrintersFileName}].");

        var printersSerialized = File.ReadAllBytes(configuration.LastUsedPrintersFileName);
        var printers = serializer.Deserialize<List<Printer>>(printersSerialized);
        // The in-place Reverse, Take and second Reverse keep the newest MaximumOfflinePrinters
        // entries in file order: [A,B,C,D] with a maximum of 2 becomes [D,C,B,A], then [D,C], then
        // [C,D].
        printers.Reverse();

        return printers.Take(configuration.MaximumOfflinePrinters).Reverse().ToList();
      }
      catch (Exception ex)
      {
        logger.Warn(ex, "Cannot load last used printers.");
      }
      finally
      {
        printerPersistingSemaphore.Release();
      }

      return new List<Printer>();
    }


    public async Task PersistLastUsedPrinter(Printer printer)
    {
      var printers = await GetLastUsedPrinters().ConfigureAwait(false);
      // Duplicates are found by host name only. Because the read is already capped, persisting
      // also trims the file: with a maximum of 3, file [A,B,C,D] is read as [B,C,D] and written as
      // [B,C,D,E].
      if (printers.Any(p => p.HostName == printer.HostName)) return;

      printers.Add(printer);
      byte[] serializedPrinters = serializer.Serialize(printers);

      // The semaphore is taken only here because GetLastUsedPrinters acquires and releases it
      // itself; SemaphoreSlim is not reentrant, so holding it across that call would deadlock.
      await printerPersistingSemaphore.WaitAsync().ConfigureAwait(false);
      try
      {
        logger.Debug($"Persisting last used printer [{printer}] to file [{configuration.LastUsedPrintersFileName}].");

        // FileMode.Create truncates an existing file, so the whole list is rewritten each time.
        using (var printerFile = new FileStream(configuration.LastUsedPrintersFileName, FileMode.Create,
          FileAccess.Write, FileShare.Write, configuration.BufferSize, FileOptions.Asynchronous))
        {
          await printerFile.WriteAsync(serializedPrinters, 0, serializedPrinters.Length).ConfigureAwait(false);
          await printerFile.FlushAsync().ConfigureAwait(false);
        }
      }
      catch (Exception exception)
      {
        logger.ErrorWithDump(exception, $"Persisting last used printer [{printer}] failed.", configuration.DumpMemoryOnCrash);
      }
      finally
      {
        printerPersistingSemaphore.Release();
      }
    }


    public void Dispose()
    {
      printerPersistingSemaphore?.Dispose();
    }


    private readonly IDataSerializer serializer;

    private readonly IConfiguration configuration;

    private readonly RicohConnector ricohConnector;

    private readonly IUiProxy uiProxy;

    private const long offlineJobId = 0;

    private readonly Logger logger = LogManager.GetCurrentClassLogger();

    private static readonly SemaphoreSlim printerPersistingSemaphore = new SemaphoreSlim(1);
  }
}
