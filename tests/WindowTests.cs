/*
 * Drives MainForm the way a user would, through real controls and a pumped message loop. Private
 * fields are read by name through reflection, so renaming a field breaks these tests. Modal
 * dialogs are answered from a WinForms timer that is started before the action that opens them.
 * Until waits for background work by pumping events instead of blocking the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NetworkDiagnostics.Tests
{
    /// <summary>These open real windows: run them under Xvfb (xvfb-run -a dotnet test ...).</summary>
    public class WindowTests
    {
        /// <summary>
        /// Returns the private instance field with this exact name. A missing name makes GetField
        /// return null, and GetValue then fails.
        /// </summary>
        private static T Field<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Depth-first, parent before its children, in Controls order. Tests that pick a control by
        /// index depend on this order.
        /// </summary>
        private static List<T> All<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control child in root.Controls) { if (child is T) found.Add((T)child); found.AddRange(All<T>(child)); }
            return found;
        }

        /// <summary>
        /// Pumps the message loop every 20 ms for up to 150 seconds, then checks once more so that
        /// a timeout fails the test.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 150000) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done());
        }

        [Fact]
        public void WindowRunsAScenarioAndRecordsTheBrowserStep()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.Equal("Диагностика сети · 0.3.0-pilot", form.Text);
                ComboBox issue = Field<ComboBox>(form, "issue");
                Label scope = All<Label>(form).Find(label => label.AccessibleName == "Что проверяет выбранный сценарий");
                // Choosing files is disabled for the YouTube scenario and enabled for the general
                // one.
                issue.SelectedItem = Engine.YouTubeIssue;
                Assert.Equal(Engine.Scope(Engine.YouTubeIssue), scope.Text);
                Assert.False(Field<Button>(form, "chooseFiles").Enabled);
                issue.SelectedItem = Engine.GeneralIssue;
                Assert.True(Field<Button>(form, "chooseFiles").Enabled);

                // Consent is ticked before start is clicked.
                Field<CheckBox>(form, "consent").Checked = true;
                Field<Button>(form, "start").PerformClick();
                // The run goes on in the background; waiting on the running field keeps the UI
                // thread pumping until it ends.
                Until(() => !Field<bool>(form, "running"));
                DiagnosticReport report = Field<DiagnosticReport>(form, "report");
                Assert.Equal(Engine.Plan(Engine.GeneralIssue, null).Count, report.Checks.Count);
                Assert.Equal(Reports.Brief(report), Field<TextBox>(form, "summary").Text);
                Assert.Equal(Reports.CheckDetails(report), Field<TextBox>(form, "log").Text);

                // The browser-step click does not return until its dialog is closed, so this timer
                // finds that dialog, picks the fifth radio button and clicks the record button.
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 200 };
                answer.Tick += (_, __) =>
                {
                    foreach (Form open in Application.OpenForms)
                        if (open is BrowserStepForm) { answer.Stop(); All<RadioButton>(open)[4].Checked = true; All<Button>(open).Find(button => button.Text == "Записать").PerformClick(); return; }
                };
                answer.Start();
                Field<TabControl>(form, "tabs").SelectedIndex = 3;
                Field<Button>(form, "browserStep").PerformClick();
                // The observation is stored as the picked index, "4", and is added to the
                // conclusions and the summary.
                Assert.Equal("4", report.BrowserObservation);
                Assert.Contains(report.Conclusions, c => c.StartsWith("Наблюдение пользователя в браузере: видео воспроизводится."));
                Assert.Contains("видео воспроизводится", Field<TextBox>(form, "summary").Text);
            }
        }

        [Fact]
        public void CloseAgreedToAfterTheRunEndedClosesTheWindow()
        {
            // No using block here: the test expects Close to dispose the form, and finally only
            // disposes it if it was not.
            MainForm form = new MainForm();
            try
            {
                form.Show();
                Field<CheckBox>(form, "consent").Checked = true;
                Field<Button>(form, "start").PerformClick();
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (_, __) =>
                {
                    // Waits until the run has ended, then clicks the first Yes button in any open
                    // form to agree to close.
                    if (Field<bool>(form, "running")) return;
                    foreach (Form open in Application.OpenForms)
                    {
                        Button yes = All<Button>(open).Find(button => button.Text == "Yes");
                        if (yes != null) { answer.Stop(); yes.PerformClick(); return; }
                    }
                };
                answer.Start();
                form.Close();
                Until(() => form.IsDisposed);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void PreviewShowsAFinishedReport()
        {
            DiagnosticReport sample = new DiagnosticReport { Issue = Engine.YouTubeIssue };
            sample.Checks.Add(EngineTests.Check("dns", "error", "network_error", "NameResolutionFailure"));
            Findings.Fill(sample);
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Preview loads a finished report: it selects the report's scenario, fills the
                // summary, and enables save and the browser step. Choosing files stays disabled
                // for the YouTube scenario.
                form.Preview(sample);
                Assert.Equal(Engine.YouTubeIssue, Field<ComboBox>(form, "issue").SelectedItem);
                Assert.Equal(Reports.Brief(sample), Field<TextBox>(form, "summary").Text);
                Assert.True(Field<Button>(form, "save").Enabled && Field<Button>(form, "browserStep").Enabled);
                Assert.False(Field<Button>(form, "chooseFiles").Enabled);
            }
        }
    }
}
