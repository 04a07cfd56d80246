/*
 * Exercises the user-facing paths against the same router: removing a listed router row through
 * the registry, adding a forward from the main window's controls, and opening the about window
 * twice. Controls are looked up by name in the form's Controls collection and driven directly, and
 * AwaitScan pumps messages until the resulting scan reports back.
 */
using System.Linq;
using System.Windows.Forms;
using AboutWindow;
using App.PortMapping;
using Entries;
using Forms;
using Interop;
using MainWindow;
using Mappings;
using Network;
using Owners;
using Xunit;

namespace Tests
{
    [Collection("router")]
    public class WindowTests
    {
        [Fact]
        public void RouterMappingsRefreshListsRowsAndRemoveDeletesOne()
        {
            Assert.Equal(0, NativeMethods.AddPortMapping(Router.ControlURL, Router.ServiceType, "7301", "7301", "127.0.0.2", "other", "TCP"));
            PeerInfo row = Router.Row(Router.Table(), 7301, MappingOwner.Tcp);
            Assert.Equal("other", row.GetIdentity());

            // The table from RemovePeer's own scan must already lack the row, and the separate
            // refresh after it confirms the router itself no longer has it.
            Assert.Null(Router.Row(Router.AwaitScan(() => MappingRegistry.GetInstance().RemovePeer(row)), 7301, MappingOwner.Tcp));
            Assert.Null(Router.Row(Router.Table(), 7301, MappingOwner.Tcp));
        }

        [Fact]
        public void ForwardAddedInMainWindowIsMappedAndClosingRemovesIt()
        {
            MainForm form = new MainForm();
            // Showing the form has to complete a scan, or AwaitScan fails the test.
            Router.AwaitScan(form.Show);
            try
            {
                ((NumericUpDown) form.Controls["internalPortUpDown"]).Value = 7401;
                ((NumericUpDown) form.Controls["externalPortUpDown"]).Value = 7401;
                Router.AwaitScan(((Button) form.Controls["addButton"]).PerformClick);

                Assert.Equal(Router.Identifier, Router.Row(Router.Table(), 7401, MappingOwner.Tcp).GetIdentity());
                // The first list item's text is the forward's status name.
                Assert.Equal(EntryStatus.Active.ToString(), ((ListView) form.Controls["mappingsListView"]).Items[0].Text);
                form.Close();
                // Closing the window is expected to take its forward's row off the router.
                Assert.Null(Router.Row(Router.Table(), 7401, MappingOwner.Tcp));
            }
            finally
            {
                form.Dispose();
                Router.Restore();
            }
        }

        [Fact]
        public void AboutWindowStaysOneWindow()
        {
            AboutForm about = FormLocator.FocusOrOpenAboutForm();
            try
            {
                // A second call returns the open instance instead of creating another form.
                Assert.Same(about, FormLocator.FocusOrOpenAboutForm());
                Assert.Single(Application.OpenForms.OfType<AboutForm>());
            }
            finally
            {
                about.Close();
            }
        }
    }
}
