/*
 * Shared start of the plain module pages (purchase push, reserve entry, stock-flow query): the
 * page look, a top toolbar whose first button goes back, and a full-width status line that the
 * page docks right under the toolbar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorriTix.App.Modules
{
    internal static class ModuleToolbar
    {
        /// <summary>Applies the page look and returns the toolbar holding the back button.</summary>
        public static FlowLayoutPanel Create(UserControl page, Action onBack)
        {
            page.Dock = DockStyle.Fill;
            page.BackColor = Color.White;
            page.Font = new Font("Microsoft YaHei UI", 9F);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 6, 12, 0) };
            var back = new Button { Text = "← 返回", AutoSize = true };
            back.Click += (s, e) => onBack();
            bar.Controls.Add(back);
            return bar;
        }

        /// <summary>A status line as wide as the page, so long text such as an export path stays readable.</summary>
        public static Label StatusLine(string text) =>
            new Label { Dock = DockStyle.Top, Height = 24, Padding = new Padding(14, 4, 12, 0), Text = text };
    }
}
