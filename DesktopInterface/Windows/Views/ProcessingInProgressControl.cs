/*
 * A WPF control that stacks a localized message above the job titles, in a panel at least 260
 * units wide. UpdateJobtitles replaces the titles while processing runs. ProcessingFinished
 * switches the message to the finished text and passes the control, with the timeout given at
 * construction, to DialogParts.CloseAfter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LocalizedResources = Localization.Properties.Resources;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// Lists the jobs being processed; once processing has finished the window closes after the timeout.
    /// </summary>
    public class ProcessingInProgressControl : UserControl
    {
        readonly TextBlock messageText = new TextBlock { Text = LocalizedResources.ProcessingInProgressControl_Message };
        /// <summary>
        /// The 6-unit top margin is the only spacing between the message and the job list.
        /// </summary>
        readonly TextBlock jobsText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        readonly TimeSpan processingFinishedWindowTimeout;

        public ProcessingInProgressControl(string jobs, TimeSpan processingFinishedWindowTimeout)
        {
            this.processingFinishedWindowTimeout = processingFinishedWindowTimeout;
            jobsText.Text = jobs;

            var panel = new StackPanel { MinWidth = 260 };
            panel.Children.Add(messageText);
            panel.Children.Add(jobsText);
            Content = panel;
        }

        public void UpdateJobtitles(string jobs)
        {
            jobsText.Text = jobs;
        }

        public void ProcessingFinished()
        {
            messageText.Text = LocalizedResources.ProcessingInProgressControl_Finished;
            DialogParts.CloseAfter(this, processingFinishedWindowTimeout);
        }
    }
}
