/*
 * A Windows Forms window that collects a problem scenario, an optional log file, an optional file
 * selection and the user's consent, then awaits Engine.RunAsync from the start button's handler
 * and shows the DiagnosticReport it returns. While the run is in progress, a
 * Progress<ProgressUpdate> streams each probe result into the log tab. When it finishes, the log,
 * summary and status are rebuilt through Reports helpers. The fields running, report, logPath and
 * savedPath are the shared state from which ToggleControls derives almost every Enabled flag, so
 * it must be called after any of them changes. Afterwards the user can save a ZIP, copy the
 * summary, or add a browser observation, which recomputes the findings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NetworkDiagnostics {
    internal sealed class MainForm : Form {
        private readonly ComboBox issue = new ComboBox();
        private readonly CheckBox consent = new CheckBox();
        private readonly Button start = new Button();
        private readonly Button cancel = new Button();
        private readonly Button save = new Button();
        private readonly Button chooseLog = new Button();
        private readonly Button clearLog = new Button();
        private readonly Button chooseFiles = new Button();
        private readonly Button copySummary = new Button();
        private readonly Button openFolder = new Button();
        private readonly Button browserStep = new Button();
        private readonly Label logLabel = new Label();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TextBox log = new TextBox();
        private readonly TextBox summary = new TextBox();
        private readonly TabControl tabs = new TabControl();
        /// <summary>
        /// Non-null only while a run is in progress: Start creates it and disposes and nulls it in
        /// its finally block, and CancelRun treats null as "nothing to cancel".
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Null until the first run completes or Preview supplies one. Start clears it before each
        /// run, so a run that throws leaves no report, and save, copy and the browser step stay
        /// disabled.
        /// </summary>
        private DiagnosticReport report;
        /// <summary>
        /// logPath is null when no log is chosen. savedPath is set only after a successful WriteZip
        /// and is never cleared, so "open folder" keeps pointing at the last ZIP even after a new
        /// run.
        /// </summary>
        private string logPath, savedPath;
        private SelectedFiles selectedFiles = new SelectedFiles();
        /// <summary>
        /// running blocks a second start while a run is active and drives ToggleControls.
        /// closeAfterCancel is set by the closing handler and consumed in Start's finally block.
        /// </summary>
        private bool closeAfterCancel, running;

        public MainForm() {
            Text = "Диагностика сети · 0.3.0-pilot"; Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(246, 248, 251); ForeColor = Color.FromArgb(22, 35, 54);
            AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 760); MinimumSize = new Size(740, 690);
            // Shrinks the window on short screens, but never below the 690 minimum height. For
            // example, a 700-pixel working area gives 700 − 24 = 676, which is clamped to 690.
            if (Screen.PrimaryScreen.WorkingArea.Height < Height) Height = Math.Max(690, Screen.PrimaryScreen.WorkingArea.Height - 24);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(24), AutoScroll = true };
            // The nine rows, in the order added, hold the title, the note, the scenario row (86),
            // the log/files row (52), consent, buttons (56), status (54), the tabs (the 100% row
            // that takes the leftover height) and the footer (48).
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "Диагностика сети и приложения", Font = new Font("Segoe UI", 18F, FontStyle.Bold), Dock = DockStyle.Fill, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 0, 3, 10) }, 0, 0);
            layout.Controls.Add(new Label { Text = "До 3 минут. VPN, DNS и сертификаты не меняются.\r\nПилотная версия: результаты и ограничения будут в отчёте.", Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(3, 0, 3, 10) }, 0, 1);

            var issueRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            issueRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            issueRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            issueRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152)); issueRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            issueRow.Controls.Add(new Label { Text = "Что не работает?", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            // Index 0 is selected up front, so SelectedItem is never null when Scope, IncludesGeo
            // or RunAsync receive it through Convert.ToString.
            issue.DropDownStyle = ComboBoxStyle.DropDownList; issue.Items.AddRange(new object[] { Engine.GeoIssue, Engine.YouTubeIssue, Engine.GeneralIssue }); issue.SelectedIndex = 0; issue.Dock = DockStyle.Fill; issue.Margin = new Padding(3, 9, 3, 3); issue.AccessibleName = "Выбор проблемы"; issueRow.Controls.Add(issue);
            var scope = new Label { Text = Engine.Scope(Convert.ToString(issue.SelectedItem)), Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F), AccessibleName = "Что проверяет выбранный сценарий" };
            issueRow.Controls.Add(scope, 0, 1); issueRow.SetColumnSpan(scope, 2);
            // The chooseFiles condition repeats the one in ToggleControls, so the files button
            // stays enabled only for scenarios where IncludesGeo is true and no run is in
            // progress.
            issue.SelectedIndexChanged += (_, __) => { scope.Text = Engine.Scope(Convert.ToString(issue.SelectedItem)); chooseFiles.Enabled = !running && Engine.IncludesGeo(Convert.ToString(issue.SelectedItem)); };
            layout.Controls.Add(issueRow, 0, 2);

            var logRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 }; logRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); logRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200)); logRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); logRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            ConfigureButton(chooseLog, "Журнал Happ…"); chooseLog.Click += ChooseLog;
            logLabel.Text = "Необязательно · только .log или .txt"; logLabel.Dock = DockStyle.Fill; logLabel.TextAlign = ContentAlignment.MiddleLeft; logLabel.AutoEllipsis = true;
            // Clearing resets only the log path and label; the separate file selection in
            // selectedFiles is left as it was.
            ConfigureButton(clearLog, "Убрать"); clearLog.Enabled = false; clearLog.Click += (_, __) => { logPath = null; logLabel.Text = "Необязательно · только .log или .txt"; clearLog.Enabled = false; };
            ConfigureButton(chooseFiles, "Файлы Happ…");
            // The selection is replaced only when the dialog returns OK, so cancelling keeps the
            // previous choice. The button caption reflects whether any files are chosen.
            chooseFiles.Click += (_, __) => { using (SelectedFilesForm form = new SelectedFilesForm(selectedFiles)) if (form.ShowDialog(this) == DialogResult.OK) { selectedFiles = form.Selection; chooseFiles.Text = selectedFiles.HasFiles ? "Файлы выбраны…" : "Файлы Happ…"; } };
            logRow.Controls.Add(chooseLog, 0, 0); logRow.Controls.Add(chooseFiles, 1, 0); logRow.Controls.Add(logLabel, 2, 0); logRow.Controls.Add(clearLog, 3, 0); layout.Controls.Add(logRow, 0, 3);

            // Start becomes usable only when consent is ticked and no run is in progress. Start
            // itself checks both again, because this handler is not the only path to a click.
            consent.Text = "Разрешаю локальный сбор данных системы и сети.\r\nВ отчёте будут IP/DNS и признаки ошибок; автоотправки нет."; consent.Dock = DockStyle.Fill; consent.AutoSize = true; consent.Margin = new Padding(3, 10, 3, 12); consent.AccessibleName = "Согласие на локальную диагностику"; consent.CheckedChanged += (_, __) => start.Enabled = consent.Checked && !running; layout.Controls.Add(consent, 0, 4);
            var buttonRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 }; buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42)); buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            // The button starts disabled and is enabled only through the consent checkbox or
            // ToggleControls.
            ConfigureButton(start, "Начать проверку"); start.Enabled = false; start.BackColor = Color.FromArgb(31, 85, 170); start.ForeColor = Color.White; start.FlatStyle = FlatStyle.Flat; start.FlatAppearance.BorderSize = 0; start.Click += Start;
            ConfigureButton(cancel, "Отменить"); cancel.Enabled = false; cancel.Click += (_, __) => CancelRun();
            ConfigureButton(save, "Сохранить отчёт ZIP"); save.Enabled = false; save.Click += Save;
            buttonRow.Controls.Add(start, 0, 0); buttonRow.Controls.Add(cancel, 1, 0); buttonRow.Controls.Add(save, 2, 0); layout.Controls.Add(buttonRow, 0, 5);

            var statusRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            statusRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            statusRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            status.Text = "Готово к проверке. Права администратора не нужны."; status.Dock = DockStyle.Fill; status.AutoEllipsis = true; progress.Dock = DockStyle.Fill; statusRow.Controls.Add(status, 0, 0); statusRow.Controls.Add(progress, 0, 1); layout.Controls.Add(statusRow, 0, 6);

            tabs.Dock = DockStyle.Fill; AddTab("Ход проверки", log); AddTab("Итог", summary);
            var privacy = new TextBox(); AddTab("Что собирается", privacy);
            privacy.Text = "СОБИРАЕТСЯ\r\nВерсия и время Windows, свободная память/диск, версии запущенных Happ/браузеров и фиксированных компонентов установленного Happ; сетевые адреса, DNS, шлюзы, часть маршрутов IPv4; признаки прокси; состояния фиксированного списка служб; зарегистрированные антивирусы; количества корневых сертификатов и до 12 кодов событий Schannel.\r\n\r\nНЕ СОБИРАЕТСЯ\r\nПароли, cookies, ключи, ссылки подписки, UUID/HWID, MAC, имя пользователя, история браузера, личные файлы. Исходный журнал не копируется: читается только конец выбранного вами файла и извлекаются известные признаки ошибок. По отдельному согласию читаются выбранные JSON/DAT: разрешённые URL, размер, дата, SHA-256, структура DAT и безымянный результат ACL. Исходные файлы и пути не включаются.\r\n\r\nСЕТЕВЫЕ ЗАПРОСЫ\r\nДо 30 HTTPS-запросов к Google, YouTube, jsDelivr и разрешённому CDN тестового ролика. Обычные пробы: до 4 КиБ; две полные контрольные загрузки DAT: до 4 МиБ каждая; видео в каждом режиме: до 512 КиБ player API и 64 КиБ MP4. Cookies не используются. Эти сервисы видят обычный исходящий IP. Автоотправки отчёта нет. VPN и удалённый доступ не переключаются.\r\n\r\nОГРАНИЧЕНИЯ\r\nПолучение фрагмента MP4 и воспроизведение — разные проверки. Само воспроизведение, QUIC, расширения/DoH браузера и TLS-стек Happ не проверяются. Успешный HTTP не равен исправному YouTube. В режиме геофайлов и общем режиме проверяются контрольные URL и разрешённые URL из выбранного журнала.\r\n\r\nПЕРЕДАЧА\r\nПосле проверки сохраните ZIP и отправьте его в свой существующий чат поддержки. Сначала можно распаковать его и прочитать summary.txt, report.html и report.json. Не публикуйте отчёт.";
            layout.Controls.Add(tabs, 0, 7);
            var stepPage = new TabPage("Шаг в браузере") { Padding = new Padding(16) };
            var stepLayout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            stepLayout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(600, 0), Text = "Для YouTube можно отдельно записать результат проверки в вашем браузере. Получение MP4 утилитой не проверяет расширения/DoH и само воспроизведение." });
            browserStep.Text = "Проверить в браузере…"; browserStep.AutoSize = true; browserStep.Enabled = false;
            // The observation is attached only when a report exists. Findings.Fill is rerun so the
            // conclusions include it, and the summary tab is refreshed. The ZIP saved earlier does
            // not contain the observation, so the status asks for a new one. The timestamp is UTC
            // in round-trip "o" format.
            browserStep.Click += (_, __) => { using (BrowserStepForm step = new BrowserStepForm()) if (step.ShowDialog(this) == DialogResult.OK && report != null) { report.BrowserObservation = step.Observation; report.BrowserObservationUtc = DateTime.UtcNow.ToString("o"); Findings.Fill(report); summary.Text = Reports.Brief(report); tabs.SelectedIndex = 1; status.Text = "Наблюдение добавлено. Сохраните новый ZIP для поддержки."; } };
            stepLayout.Controls.Add(browserStep);
            stepPage.Controls.Add(stepLayout); tabs.TabPages.Add(stepPage);
            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 }; footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); footer.Controls.Add(new Label { Text = "Локальный ZIP · автоотправки нет", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F), AutoEllipsis = true });
            // Clipboard failures are caught and reported in the status line instead of breaking
            // the form.
            ConfigureButton(copySummary, "Скопировать итог"); copySummary.Enabled = false; copySummary.Click += (_, __) => { try { if (report != null) { Clipboard.SetText(Reports.Brief(report)); status.Text = "Итог скопирован. Проверьте его перед передачей поддержке."; } } catch { status.Text = "Буфер обмена недоступен. Сохраните ZIP с итогом."; } };
            // Opens the folder containing the last saved ZIP through the shell. Failures only
            // change the status text.
            ConfigureButton(openFolder, "Открыть папку"); openFolder.Enabled = false; openFolder.Click += (_, __) => { try { if (savedPath != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(savedPath)) { UseShellExecute = true }); } catch { status.Text = "Не удалось открыть папку. ZIP сохранён в выбранном месте."; } };
            footer.Controls.Add(copySummary); footer.Controls.Add(openFolder); layout.Controls.Add(footer, 0, 8);
            // Closing is intercepted so that a window closed during a run goes through
            // cancellation first.
            FormClosing += OnFormClosingRequested;
        }
        private static void ConfigureButton(Button button, string title) { button.Text = title; button.Dock = DockStyle.Fill; button.Margin = new Padding(3, 4, 7, 4); button.UseVisualStyleBackColor = true; }
        /// <summary>
        /// Tabs are indexed in the order added: 0 is the progress log, 1 the summary, 2 the
        /// collected-data text and 3 the browser step. The SelectedIndex values used elsewhere
        /// depend on this order.
        /// </summary>
        private void AddTab(string title, TextBox box) { TabPage page = new TabPage(title) { Padding = new Padding(12) }; box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Vertical; box.Dock = DockStyle.Fill; box.BackColor = Color.White; box.BorderStyle = BorderStyle.None; box.Font = new Font("Segoe UI", 10F); box.AccessibleName = title; page.Controls.Add(box); tabs.TabPages.Add(page); }
        private void ChooseLog(object sender, EventArgs args) {
            using (OpenFileDialog dialog = new OpenFileDialog {
                Title = "Выберите журнал Happ, не конфигурацию и не файл подписки",
                Filter = "Текстовые журналы|*.log;*.txt", CheckFileExists = true, Multiselect = false
            }) {
                // The dialog filter only narrows what the user can pick; Safety.IsLocalLog makes
                // the actual decision.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // On rejection, logPath keeps its previous value, so an earlier valid choice
                // survives.
                if (!Safety.IsLocalLog(dialog.FileName)) { MessageBox.Show(this, "Нужен локальный .log или .txt на внутреннем диске, не ссылка и не больше 512 МиБ.", "Файл не подходит", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                logPath = dialog.FileName; logLabel.Text = "Журнал выбран · исходный текст не включается"; clearLog.Enabled = true;
            }
        }
        /// <summary>
        /// An async void event handler, so every failure of the run is caught here. An exception
        /// escaping it would not reach any caller.
        /// </summary>
        private async void Start(object sender, EventArgs args) {
            if (!consent.Checked || running) return;
            // Declining the prompt keeps the earlier report and leaves everything unchanged.
            if (report != null && MessageBox.Show(this, "Начать заново? Несохранённый предыдущий результат будет заменён.", "Повторная проверка", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The report is cleared before the run, so if RunAsync throws, no stale report remains
            // enabled for saving.
            report = null; log.Clear(); summary.Clear(); progress.Value = 0;
            log.Text = "Результаты отдельных проб. Общий вывод появится после сравнения режимов." + Environment.NewLine + Environment.NewLine;
            // running must be set before ToggleControls so that every input is locked. Each run
            // gets a fresh token source because a cancelled source cannot be reused.
            running = true; ToggleControls(); tabs.SelectedIndex = 0; cancellation = new CancellationTokenSource();
            // Progress<T> is created on the UI thread and posts callbacks back to it, so the
            // handler may touch controls directly. The IsDisposed check drops updates that arrive
            // after the form is gone.
            var reportProgress = new Progress<ProgressUpdate>(delegate (ProgressUpdate update) {
                // Integer percentage, clamped to 0–100, with 0 when Total is 0. For example, 7 of
                // 30 gives 700 / 30 = 23.
                if (IsDisposed) return; progress.Value = Math.Max(0, Math.Min(100, update.Total == 0 ? 0 : update.Completed * 100 / update.Total));
                status.Text = update.Completed + "/" + update.Total + " · " + update.Text;
                // Each finished probe is appended with its status tag, and the caret is moved to
                // the end so the newest entry scrolls into view.
                if (update.Result != null) { log.AppendText("[" + Reports.Status(update.Result) + "] " + update.Result.Title + Environment.NewLine + update.Result.Summary + Environment.NewLine + Environment.NewLine); log.SelectionStart = log.TextLength; log.ScrollToCaret(); }
            });
            try {
                report = await new Engine().RunAsync(Convert.ToString(issue.SelectedItem), logPath, reportProgress, cancellation.Token, selectedFiles);
                // The streamed per-probe lines are replaced with the complete details from the
                // finished report.
                log.Text = Reports.CheckDetails(report);
                summary.Text = Reports.Brief(report); summary.SelectionStart = 0; summary.SelectionLength = 0; tabs.SelectedIndex = 1;
                // Cancellation is checked before the deadline, so a report with both flags set
                // shows the cancelled message.
                status.Text = report.Cancelled ? "Отменено. Частичный отчёт можно сохранить." : report.DeadlineReached ? "Лимит времени. Частичный отчёт можно сохранить." : "Проверка закончена. Сохраните ZIP для поддержки.";
                // Partial runs leave the bar at its last reported value, which shows how far the
                // run got.
                if (!report.Cancelled && !report.DeadlineReached) progress.Value = 100;
            } catch { status.Text = "Проверка не завершена. Закройте программу и сообщите поддержке."; MessageBox.Show(this, "Программа не смогла завершить проверку. Настройки сети не изменялись.", "Диагностика", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { running = false; cancellation.Dispose(); cancellation = null; ToggleControls();
                // The flag is reset before Close. Because running is already false, the closing
                // handler returns without vetoing or prompting again.
                if (closeAfterCancel) { closeAfterCancel = false; Close(); } }
        }
        /// <summary>
        /// The single place that derives Enabled states. The browser step follows the scenario
        /// stored in the report, not the current combo selection, which is disabled during runs
        /// anyway.
        /// </summary>
        private void ToggleControls() { start.Enabled = !running && consent.Checked; cancel.Enabled = running; consent.Enabled = !running; issue.Enabled = !running; chooseLog.Enabled = !running; clearLog.Enabled = !running && logPath != null; chooseFiles.Enabled = !running && Engine.IncludesGeo(Convert.ToString(issue.SelectedItem)); save.Enabled = !running && report != null; copySummary.Enabled = !running && report != null; openFolder.Enabled = !running && savedPath != null; browserStep.Enabled = !running && report != null && Engine.IncludesYouTube(report.Issue); }
        /// <summary>
        /// Only requests cancellation: the awaited run finishes later, and Start's finally block
        /// restores the controls. The cancel button is disabled right away so repeated clicks have
        /// no effect.
        /// </summary>
        private void CancelRun() { if (cancellation == null) return; cancellation.Cancel(); cancel.Enabled = false; status.Text = "Останавливаем текущую проверку. VPN остаётся без изменений."; }
        private void Save(object sender, EventArgs args) {
            if (report == null || running) return;
            // The default file name uses a local-time stamp down to the second. OverwritePrompt
            // asks for confirmation before replacing an existing file.
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Отчёт ZIP|*.zip", DefaultExt = "zip", AddExtension = true, FileName = "NetworkDiagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip", Title = "Сохранить отчёт для поддержки", OverwritePrompt = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // savedPath is recorded only after WriteZip returns, and ToggleControls then
                // enables the "open folder" button.
                try { Reports.WriteZip(report, dialog.FileName); savedPath = dialog.FileName; ToggleControls(); status.Text = "ZIP сохранён. Передайте его в свой чат поддержки."; MessageBox.Show(this, "Отчёт сохранён. Ничего не отправлено автоматически." + Environment.NewLine + Environment.NewLine + "Передайте ZIP в существующий чат поддержки. В нём есть сетевые адреса — не публикуйте его.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (IOException) { MessageBox.Show(this, "Не удалось сохранить ZIP. Выберите доступную папку и новое имя; существующие файлы не заменяются.", "Сохранение", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                catch { MessageBox.Show(this, "Нет доступа к выбранному месту. Выберите другую локальную папку.", "Сохранение", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }
        /// <summary>
        /// Closing during a run is always vetoed at first; if the user agrees, the window closes at
        /// once when the run ended meanwhile, else cancellation is requested and the close is
        /// retried from Start's finally block.
        /// </summary>
        private void OnFormClosingRequested(object sender, FormClosingEventArgs e) {
            if (!running) return; e.Cancel = true;
            // running is checked again because the modal prompt keeps processing messages, so
            // Start's finally block may have run while the question was open.
            if (MessageBox.Show(this, "Остановить проверку и закрыть окно? Частичный отчёт не будет сохранён.", "Закрыть диагностику", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { if (!running) { e.Cancel = false; return; } closeAfterCancel = true; CancelRun(); }
        }
        /// <summary>
        /// Loads a ready-made report without running Engine. Ticking consent and selecting the
        /// scenario fire their change handlers, which update the scope text and button states
        /// before ToggleControls runs.
        /// </summary>
        internal void Preview(DiagnosticReport sample) {
            report = sample; consent.Checked = true; issue.SelectedItem = sample.Issue;
            log.Text = Reports.CheckDetails(sample);
            // Neither running nor savedPath is changed here, so ToggleControls enables save, copy
            // and, for the matching scenario, the browser step.
            summary.Text = Reports.Brief(sample); summary.SelectionStart = 0; summary.SelectionLength = 0; tabs.SelectedIndex = 1; status.Text = "Проверка закончена. Сохраните ZIP для поддержки."; progress.Value = 100; ToggleControls();
        }
    }
}
