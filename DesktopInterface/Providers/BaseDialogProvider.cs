/*
 * Shared logic for dialog providers: it decides when a billing-code dialog is really needed,
 * tracks the jobs shown in a progress window, and forwards notifications with the configured
 * timeout. Subclasses supply the actual dialogs and window. The constructor also applies the
 * configured UI culture process-wide. Changes to the job list are made under a lock, and the
 * rendered text is then passed to ShowOrUpdateWindow outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using DesktopInterface.BillingCodes;
using NLog;
using RemoteProxies;

namespace DesktopInterface.Providers
{
	public abstract class BaseDialogProvider : IDialogProvider
	{
		protected readonly Logger logger = LogManager.GetCurrentClassLogger();
		private const int jobDisplayCount = 7;
		/// <summary>
		/// Guid and title pairs of the jobs in progress, in the order they were added.
		/// </summary>
		private readonly List<KeyValuePair<Guid, string>> jobList = new List<KeyValuePair<Guid, string>>();
		protected readonly IUserBillingCodesCache userBillingCodesCache;
		protected readonly IUserServer userServer;
		protected readonly ICommonConfiguration commonConfiguration;
		protected readonly IConfiguration configuration;

		protected BaseDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration, IConfiguration configuration)
		{
			this.userBillingCodesCache = userBillingCodesCache;
			this.userServer = userServer;
			this.commonConfiguration = commonConfiguration;
			this.configuration = configuration;

			SetCurrentUiCulture();
		}

		/// <summary>
		/// A null culture leaves the current default alone; an unknown culture name makes the
		/// CultureInfo constructor throw, and that exception escapes the constructor.
		/// </summary>
		private void SetCurrentUiCulture()
		{
			if (commonConfiguration.Culture == null)
			{
				return;
			}

			var cultureInfo = new CultureInfo(commonConfiguration.Culture);
			// Sets the default UI culture for threads that have not set their own.
			CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
			logger.Debug("Setting current UI culture to " + commonConfiguration.Culture);
		}

		public async Task<string> GetAuthenticatedUserName(AuthenticationType authenticationType)
		{
			logger.Info($"Getting authenticated username by [{authenticationType}].");
			return await ShowAuthenticationDialog(authenticationType).ConfigureAwait(false);
		}

		public async Task<Printer> GetOfflinePrinter(List<Printer> printers)
		{
			logger.Info("Waiting for user to select offline printer.");
			return await ShowOfflinePrinterSelectionDialog(printers).ConfigureAwait(false);
		}

		public async Task<long?> GetBillingCodeId(JobInfo jobInfo)
		{
			var roots = await userBillingCodesCache[jobInfo.SafeQUserName].GetRoots().ConfigureAwait(false);
			// An empty root list means there is no code to choose, so 0 is returned without a
			// dialog.
			if (!roots.Any())
			{
				logger.Info("No root billing codes found, immediately retrieving default value [0].");
				return 0;
			}

			// A single root with no children leaves only one choice, so it is picked without
			// asking the user.
			if (roots.Length == 1 && !roots.First().HasChildren)
			{
				logger.Info($"Automatically selecting the only available billing code [{roots[0].Id}].");
				return roots[0].Id;
			}

			logger.Info("Getting billing code for user [" + jobInfo.SafeQUserName + "] and job [" + jobInfo.Title + "].");
			return await ShowBillingCodeDialog(jobInfo).ConfigureAwait(false);
		}

		public abstract Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType);

		public abstract Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers);

		public abstract Task<long?> ShowBillingCodeDialog(JobInfo jobInfo);

		protected abstract void ShowOrUpdateWindow(string jobs);

		public void AddJobToProgressWindow(KeyValuePair<Guid, string> jobGuidTitlePair)
		{
			var selectedJobs = string.Empty;
			lock (this)
			{
				// Pairs compare by both Guid and title, so the same job with a different title is
				// added as a separate entry.
				if (!jobList.Contains(jobGuidTitlePair))
				{
					jobList.Add(jobGuidTitlePair);
				}

				selectedJobs = TransformToString(jobList);
			}

			// Called outside the lock; an empty string tells the window that no jobs remain.
			ShowOrUpdateWindow(selectedJobs);
		}

		public void RemoveJobFromProgressWindow(KeyValuePair<Guid, string> jobGuidTitlePair)
		{
			var selectedJobs = string.Empty;
			lock (this)
			{
				if (jobList.Contains(jobGuidTitlePair))
				{
					jobList.Remove(jobGuidTitlePair);
				}

				selectedJobs = TransformToString(jobList);
			}

			ShowOrUpdateWindow(selectedJobs);
		}

		/// <summary>
		/// Joins at most jobDisplayCount titles with line breaks and appends an ellipsis line when
		/// more exist; for example, nine jobs give seven titles plus "...". An empty list gives an
		/// empty string.
		/// </summary>
		private string TransformToString(List<KeyValuePair<Guid, string>> jobList)
		{
			var jobTitles = jobList.Select(x => x.Value).ToList();
			var selectedJobs = string.Empty;
			if (jobTitles.Any())
			{
				selectedJobs = string.Join(Environment.NewLine, jobTitles.Take(jobDisplayCount));
				if (jobTitles.Count > jobDisplayCount)
				{
					selectedJobs += "\n...";
				}
			}

			return selectedJobs;
		}

		public void ShowNotification(WindowNotification windowNotification)
		{
			logger.Info("Showing notification dialog with message [" + windowNotification.Message + "].");
			ShowNotificationDialog(windowNotification, commonConfiguration.NotificationWindowTimeout);
		}

		public abstract void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout);

		public abstract int ActiveDialogs { get; }
	}
}
