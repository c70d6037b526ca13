/*
 * Shows a white, fill-docked panel with a bold title, a fixed grey "planning" tag beside it and a
 * block of description lines below.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorriTix.App.Modules
{
    /// 占位面板：标题 + 规划说明。
    public class PlaceholderPanel : UserControl
    {
        public PlaceholderPanel(string title, string[] lines)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Build(title, lines);
        }

        private void Build(string title, string[] lines)
        {
            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Location = new Point(24, 20)
            };

            // The tag's x position is estimated from the title's character count rather than
            // measured: 24 + max(120, length × 16) + 12. A 4-character title gives 64, raised to
            // 120, so x = 156; a 10-character title gives 160, so x = 196.
            var lblTag = new Label
            {
                Text = "v1.0.0 · 规划中",
                Font = new Font("Microsoft YaHei UI", 8.5F),
                BackColor = Color.FromArgb(243, 244, 246),
                ForeColor = Color.FromArgb(110, 110, 110),
                AutoSize = true,
                Padding = new Padding(6, 4, 6, 4),
                Location = new Point(24 + Math.Max(120, title.Length * 16) + 12, 26)
            };

            // Lines are joined with the platform newline. MaximumSize caps the width at 760 so
            // AutoSize wraps long lines, and a height of 0 leaves the height unbounded.
            var lblDesc = new Label
            {
                Text = string.Join(Environment.NewLine, lines),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(90, 90, 90),
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Location = new Point(24, 60)
            };

            Controls.Add(lblTitle);
            Controls.Add(lblTag);
            Controls.Add(lblDesc);
        }
    }
}
