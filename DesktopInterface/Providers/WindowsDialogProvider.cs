/*
 * WPF implementation of the dialog provider. Each dialog is a MainWindow wrapped around a content
 * control, built and shown modally on the application's dispatcher thread, and its result is read
 * back from the control once the dialog closes. The progress window is non-modal and kept in
 * currentWindow between calls, so it can be created, updated or finished as the job list changes.
 * Notification and progress calls are queued on the dispatcher without waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Configuration;
using Contracts;
using DesktopInterface.BillingCodes;
using DesktopInterface.Windows;
using DesktopInterface.Windows.Views;
using Localization.Properties;
using RemoteProxies;

namespace DesktopInterface.Providers
{
	public class WindowsDialogProvider : BaseDialogProvider
	{
		/// <summary>
		/// The open progress window, or null when none is shown.
		/// </summary>
		private MainWindow currentWindow;

		public WindowsDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration, IConfiguration configuration)
			: base(userBillingCodesCache, userServer, commonConfiguration, configuration)
		{ }

		public override async Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType)
		{
			// WPF windows must be created on the dispatcher thread, so the work is queued there
			// and awaited from the caller's thread.
			return await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var authControl = new AuthenticationControl(userServer, authenticationType, configuration);
				var window = new MainWindow(authControl, configuration);
				var isDialogAccepted = window.ShowDialog();

				// ShowDialog returns null or false when the window is closed without being
				// accepted.
				if (isDialogAccepted == true && !string.IsNullOrEmpty(authControl.UserName))
				{
					return authControl.UserName;
				}

				// A cancelled dialog or an empty name is reported as a ReceivingException carrying
				// a localization key and a message.
				throw new ReceivingException(
					"TrayNotification_IncomingJobRejected_AuthenticationDialogAborted_Message",
					"User credentials were not supplied.");
			});
		}

		public override async Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers)
		{
			return await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var control = new OfflinePrinterSelectionControl(printers, configuration);
				var window = new MainWindow(control, configuration);
				var isDialogAccepted = window.ShowDialog();

				// A cancelled dialog yields null rather than an exception.
				if (isDialogAccepted != true)
				{
					return null;
				}

				return control.SelectedPrinter;
			});
		}

		public override async Task<long?> ShowBillingCodeDialog(JobInfo jobInfo)
		{
			Func<long?> showBillingCodeDialog = () => {

				var control = new BillingCodesControl(userBillingCodesCache[jobInfo.SafeQUserName], jobInfo.Title);
				var window = new MainWindow(control, configuration);
				var isDialogAccepted = window.ShowDialog();
				// A null result means the dialog was cancelled or no code was chosen.
				if (isDialogAccepted == true && control.SelectedBillingCode != null)
				{
					return control.SelectedBillingCode.Value;
				}

				return null;
			};

			return await Application.Current.Dispatcher.InvokeAsync(showBillingCodeDialog);
		}

		protected override void ShowOrUpdateWindow(string jobs)
		{
			// Not awaited; the caller continues while the window update is queued.
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				lock (this)
				{
					// Four cases. No window and jobs present creates and shows one. An open window
					// with jobs gets the new titles. An open window with no jobs is told
					// processing has finished and is forgotten, so the next job opens a new
					// window. No window and no jobs does nothing.
					if (currentWindow == null && !string.IsNullOrEmpty(jobs))
					{
						var control = new ProcessingInProgressControl(jobs, commonConfiguration.ProcessingFinishedWindowTimeout);
						currentWindow = new MainWindow(control, configuration);
						currentWindow.Show();
					}
					else if (currentWindow != null)
					{
						if (!string.IsNullOrEmpty(jobs))
						{
							var contentControl = (ProcessingInProgressControl)currentWindow.MainContentControl.Content;
							contentControl?.UpdateJobtitles(jobs);
						}
						else
						{
							var contentControl = currentWindow.MainContentControl.Content as ProcessingInProgressControl;
							contentControl?.ProcessingFinished();
							currentWindow = null;
						}
					}
				}
			});
		}

		public override void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout)
		{
			Application.Current.Dispatcher.InvokeAsync(() =>
			{
				var window = new MainWindow(new NotificationControl(windowNotification, notificationWindowTimeout), configuration, Resources.NotificationDialog_Title);
				window.ShowDialog();
			});
		}

		/// <summary>
		/// Invoke blocks until the dispatcher has counted every open application window, which
		/// includes the progress window as well as dialogs.
		/// </summary>
		public override int ActiveDialogs => Application.Current.Dispatcher.Invoke(() => Application.Current.Windows.Count);
	}
}
