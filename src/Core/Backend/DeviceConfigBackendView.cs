using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Torrozo.Common.Util;

namespace Torrozo.Core.Backend
{
    /// <summary>
    /// One row per device of the device definition file: id, class and all its attributes.
    /// </summary>
    public class DeviceConfigBackendView : UserControl
    {
        /// <summary>
        /// Builds the list once; later edits to the definition file show only in a newly created
        /// view.
        /// </summary>
        public DeviceConfigBackendView()
        {
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add("Id", 150);
            list.Columns.Add("Class", 150);
            list.Columns.Add("Attributes", 800);
            // The file name is appended without a separator, so the config directory path must end
            // with one.
            string file = PathManager.GetCfgDir() + "DeviceModel.xml";
            // Without the file the list stays empty instead of failing.
            if (File.Exists(file))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                // Only element children become rows; comments and text nodes are skipped.
                foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    string attributes = string.Join("; ", node.Attributes.Cast<XmlAttribute>().Select(a => a.Name + "=" + a.Value));
                    // An element without an id attribute shows an empty Id cell.
                    list.Items.Add(new ListViewItem(new[] { node.GetAttribute("id"), node.Name, attributes }));
                }
            }
            Controls.Add(list);
        }
    }
}
