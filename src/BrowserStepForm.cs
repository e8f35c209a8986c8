using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace NetworkDiagnostics {
    /// <summary>
    /// Modal "browser step": opens the test video in the user's default browser and records what
    /// the user saw as the index of the chosen answer. Nothing is read from the browser itself.
    /// </summary>
    internal sealed class BrowserStepForm : Form {
        private readonly Button accept = new Button();
        private readonly Label note = new Label();
        /// <summary>
        /// Index of the chosen answer as text, in the order Findings.Fill reads it; null until one
        /// is chosen.
        /// </summary>
        internal string Observation { get; private set; }

        internal BrowserStepForm() {
            Text = "Шаг в браузере"; Font = new Font("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(580, 310); StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false;
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16), AutoScroll = true };
            Controls.Add(layout);
            layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(540, 0), Text = "Откройте тестовый ролик в своём браузере, попробуйте его воспроизвести и отметьте, что получилось. Cookies, история и экран не собираются." });
            var open = new Button { Text = "Открыть тестовый ролик", AutoSize = true };
            // A browser that does not start only changes the note; an answer can still be chosen.
            open.Click += (_, __) => { try { Process.Start(new ProcessStartInfo("https://www.youtube.com/watch?v=" + YouTubeMedia.VideoId) { UseShellExecute = true }); note.Text = "Ролик открыт в браузере."; } catch { note.Text = "Браузер не открылся. Откройте ролик вручную: youtube.com/watch?v=" + YouTubeMedia.VideoId; } };
            layout.Controls.Add(open);
            note.AutoSize = true; note.MaximumSize = new Size(540, 0); layout.Controls.Add(note);
            string[] choices = { "Не проверял", "Страница не открывается", "Страница открывается, видео не начинается", "Видео начинается, но прерывается/тормозит", "Видео воспроизводится" };
            for (int i = 0; i < choices.Length; i++) {
                int index = i; var choice = new RadioButton { Text = choices[i], AutoSize = true };
                choice.CheckedChanged += (_, __) => { if (choice.Checked) { Observation = index.ToString(); accept.Enabled = true; } };
                layout.Controls.Add(choice);
            }
            var footer = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            accept.Text = "Записать"; accept.AutoSize = true; accept.Enabled = false; accept.DialogResult = DialogResult.OK;
            var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
            footer.Controls.Add(accept); footer.Controls.Add(cancel); layout.Controls.Add(footer); AcceptButton = accept; CancelButton = cancel;
        }
    }
}
