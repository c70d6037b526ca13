/*
 * Shared start of the plain module pages (purchase push, reserve entry, stock-flow query): the
 * page look and a top toolbar whose first button goes back.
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
    }
}
