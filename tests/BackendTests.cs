/*
 * Drives the backend window in a single test. Each edit finds the grid row that shows the signal
 * or setting name, writes the last cell and calls the view's non-public OnCellEndEdit by
 * reflection, so the value takes the same path into IO or SC as a user edit. The test then checks
 * the values and restores them, because the RT collection shares one state.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Torrozo.Core.Backend;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.SCCore;
using Xunit;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class BackendTests
    {
        /// <summary>
        /// Expects exactly one DataGridView directly on the view and a row with a cell equal to
        /// name; Single and First throw otherwise.
        /// </summary>
        private static void Edit(Control view, string name, string value)
        {
            var grid = view.Controls.OfType<DataGridView>().Single();
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells.Cast<DataGridViewCell>().Any(c => name.Equals(c.Value)));
            row.Cells[row.Cells.Count - 1].Value = value;
            // The event args name the last column and the found row, so the handler reads the cell
            // just written; a renamed handler leaves GetMethod null and Invoke throws.
            view.GetType().GetMethod("OnCellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(view, new object[] { grid, new DataGridViewCellEventArgs(row.Cells.Count - 1, row.Index) });
        }

        [Fact]
        public void WindowShowsTheViewsAndTheyEditIoAndSettings()
        {
            using (var window = new UserLoginView())
            {
                var pages = window.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().ToList();
                // The pages are then used by position, so this order must match the indexes below.
                Assert.Equal(new[] { "IO", "Config", "Pump", "Device", "License" }, pages.Select(p => p.Text));

                Edit(pages[0].Controls[0], "DI_Discharge_finish", "1");
                Assert.True(IO.DI["DI_Discharge_finish"].Value);
                Edit(pages[0].Controls[0], "AO_Product_width", "12.5");
                Assert.Equal(12.5f, IO.AO["AO_Product_width"].Value);
                // Put back so later tests in the collection see the input low.
                IO.DI["DI_Discharge_finish"].Value = false;

                Edit(pages[1].Controls[0], "PM_PurgeCycles", "4");
                Assert.Equal(4, SC.GetValue<int>("PM_PurgeCycles"));
                SC.SetItemValue("PM_PurgeCycles", 3);

                // The device list is a ListView inside the page's first control.
                var devices = pages[3].Controls[0].Controls.OfType<ListView>().Single();
                Assert.Contains(devices.Items.Cast<ListViewItem>(), x => x.Text == "TransferPlatform");
                Assert.Contains("No licence installed", pages[4].Controls[0].Controls[0].Text);
            }
        }
    }
}
