using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Torrozo.Core.Backend
{
    /// <summary>
    /// The backend window: one tab per custom view, in the order the views were added. Views
    /// must be added before the window is created.
    /// </summary>
    public class UserLoginView : Form
    {
        private static readonly List<KeyValuePair<string, Control>> _views = new List<KeyValuePair<string, Control>>();

        public static void AddCustomView(string name, Control view)
        {
            _views.Add(new KeyValuePair<string, Control>(name, view));
        }

        public UserLoginView()
        {
            Text = "RT Backend";
            ClientSize = new Size(800, 600);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var item in _views)
            {
                var page = new TabPage(item.Key);
                item.Value.Dock = DockStyle.Fill;
                page.Controls.Add(item.Value);
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
        }
    }
}
