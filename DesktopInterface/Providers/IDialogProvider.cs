/*
 * Contract for user-facing dialogs while jobs are received: asking for credentials, an offline
 * printer and a billing code, keeping the progress window's job list, showing notifications and
 * reporting how many windows are open.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Configuration;
using Contracts;

namespace DesktopInterface.Providers
{
	public interface IDialogProvider
	{
		Task<string> GetAuthenticatedUserName(AuthenticationType authenticationType);

		Task<Printer> GetOfflinePrinter(List<Printer> printers);

		Task<long?> GetBillingCodeId(JobInfo jobInfo);

		void AddJobToProgressWindow(KeyValuePair<Guid, string> jobGuidTitlePair);

		void RemoveJobFromProgressWindow(KeyValuePair<Guid, string> jobGuidTitlePair);

		void ShowNotification(WindowNotification windowNotification);

		int ActiveDialogs { get; }
	}
}
