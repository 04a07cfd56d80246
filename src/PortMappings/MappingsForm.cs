/*
 * Shows the port mappings held by the MappingRegistry singleton in a virtual-mode ListView, and
 * lets the user refresh the list or remove one mapping. On load the form subscribes to
 * MappingsChanged and starts a refresh, showing the busy image and disabling Refresh until the
 * registry raises that event. The handler rebuilds internalListViewItems and sets VirtualListSize,
 * and the ListView then pulls each row through OnItemRetrieve. Closing the form unsubscribes, and
 * removal maps the selected row back to its PeerInfo through the item's Tag.
 */
namespace PortMappings
{
    using Mappings;
    using Network;
    using Owners;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    public class MappingsForm : Form
    {
        private IContainer components;
        private Label mappingsListViewLabel;

        private ListView mappingsListView;

        private ColumnHeader typeColumnHeader;
        private ColumnHeader portNumberColumnHeader;
        private ColumnHeader internalClientColumnHeader;
        private ColumnHeader internalPortColumnHeader;
        private ColumnHeader lifetimeColumnHeader;

        private Label pmpServerLabel;
        private Label pmpServerIpLabel;
        private Button refreshButton;
        private PictureBox pmpRefreshingPictureBox;
        private Button removeButton;
        /// <summary>
        /// Backing rows for the virtual ListView, where list index i is display row i. It is
        /// created in OnLoad, so it is null until the form has loaded.
        /// </summary>
        private List<ListViewItem> internalListViewItems;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MappingsForm));
            this.mappingsListViewLabel = new Label();
            this.MappingsListView = new ListView();
            this.typeColumnHeader = new ColumnHeader();
            this.portNumberColumnHeader = new ColumnHeader();
            this.internalClientColumnHeader = new ColumnHeader();
            this.internalPortColumnHeader = new ColumnHeader();
            this.lifetimeColumnHeader = new ColumnHeader();
            this.pmpServerLabel = new Label();
            this.pmpServerIpLabel = new Label();
            this.RefreshButton = new Button();
            this.pmpRefreshingPictureBox = new PictureBox();
            this.RemovePortMappingButton = new Button();
            ((ISupportInitialize) this.pmpRefreshingPictureBox).BeginInit();
            this.SuspendLayout();
            this.mappingsListViewLabel.AutoSize = true;
            this.mappingsListViewLabel.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.mappingsListViewLabel.Location = new Point(12, 9);
            this.mappingsListViewLabel.Name = "mappingsListViewLabel";
            this.mappingsListViewLabel.Size = new Size(259, 15);
            this.mappingsListViewLabel.TabIndex = 0;
            this.mappingsListViewLabel.Text = "Active PMP (NAT PnP) Port Mappings (* = this client)";
            this.mappingsListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.mappingsListView.Columns.AddRange(new ColumnHeader[] { this.typeColumnHeader, this.portNumberColumnHeader, this.internalClientColumnHeader, this.internalPortColumnHeader, this.lifetimeColumnHeader });
            this.mappingsListView.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.mappingsListView.FullRowSelect = true;
            this.mappingsListView.Location = new Point(12, 28);
            this.mappingsListView.Name = "mappingsListView";
            this.mappingsListView.Size = new Size(490, 195);
            this.mappingsListView.TabIndex = 1;
            this.mappingsListView.UseCompatibleStateImageBehavior = false;
            this.mappingsListView.View = System.Windows.Forms.View.Details;
            this.mappingsListView.VirtualMode = true;
            this.typeColumnHeader.Text = "UDP/TCP";
            this.portNumberColumnHeader.Text = "Port";
            this.portNumberColumnHeader.Width = 75;
            this.internalClientColumnHeader.Text = "Internal Client";
            this.internalClientColumnHeader.Width = 100;
            this.internalPortColumnHeader.Text = "Internal Port";
            this.internalPortColumnHeader.Width = 75;
            this.lifetimeColumnHeader.Text = "Lifetime remaining";
            this.lifetimeColumnHeader.Width = 150;
            this.pmpServerLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.pmpServerLabel.AutoSize = true;
            this.pmpServerLabel.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.pmpServerLabel.Location = new Point(0x30, 0xe9);
            this.pmpServerLabel.Margin = new Padding(6, 0, 0, 0);
            this.pmpServerLabel.Name = "pmpServerLabel";
            this.pmpServerLabel.Size = new Size(121, 15);
            this.pmpServerLabel.TabIndex = 2;
            this.pmpServerLabel.Text = "PMP (NAT PnP) Server:";
            this.pmpServerIpLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.pmpServerIpLabel.AutoSize = true;
            this.pmpServerIpLabel.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.pmpServerIpLabel.Location = new Point(0xa9, 0xe9);
            this.pmpServerIpLabel.Margin = new Padding(0, 0, 3, 0);
            this.pmpServerIpLabel.Name = "pmpServerIpLabel";
            this.pmpServerIpLabel.Size = new Size(88, 15);
            this.pmpServerIpLabel.TabIndex = 3;
            this.pmpServerIpLabel.Text = "192.168.0.254";
            this.refreshButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.refreshButton.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.refreshButton.Location = new Point(0x1ab, 0xe5);
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.Size = new Size(75, 0x17);
            this.refreshButton.TabIndex = 5;
            this.refreshButton.Text = "Refresh";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.pmpRefreshingPictureBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.pmpRefreshingPictureBox.Image = (Image) resources.GetObject("pmpRefreshingPictureBox.Image");
            this.pmpRefreshingPictureBox.Location = new Point(0x193, 0xe7);
            this.pmpRefreshingPictureBox.Name = "pmpRefreshingPictureBox";
            this.pmpRefreshingPictureBox.Size = new Size(0x12, 0x12);
            this.pmpRefreshingPictureBox.TabIndex = 6;
            this.pmpRefreshingPictureBox.TabStop = false;
            this.pmpRefreshingPictureBox.Visible = false;
            this.removeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.removeButton.Enabled = false;
            this.removeButton.Image = (Image) resources.GetObject("removeButton.Image");
            this.removeButton.Location = new Point(12, 0xe5);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new Size(0x1b, 0x17);
            this.removeButton.TabIndex = 7;
            this.removeButton.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(0x202, 0x108);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.pmpRefreshingPictureBox);
            this.Controls.Add(this.refreshButton);
            this.Controls.Add(this.pmpServerIpLabel);
            this.Controls.Add(this.pmpServerLabel);
            this.Controls.Add(this.mappingsListView);
            this.Controls.Add(this.mappingsListViewLabel);
            this.Icon = (Icon) resources.GetObject("$this.Icon");
            base.MinimumSize = new Size(400, 150);
            base.Name = "MainForm";
            this.Text = "PortMap";
            ((ISupportInitialize) this.pmpRefreshingPictureBox).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private ListView MappingsListView
        {
            get
            {
                return this.mappingsListView;
            }
            // Synchronized locks on the form instance while the handlers are swapped.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // InitializeComponent assigns through this property, which is how the list's
                // events get wired. Removing a freshly built delegate still detaches the old one,
                // because delegates compare equal by target and method.
                EventHandler handler = new EventHandler(this.OnMappingSelectionChanged);
                RetrieveVirtualItemEventHandler handler2 = new RetrieveVirtualItemEventHandler(this.OnItemRetrieve);
                if (this.mappingsListView != null)
                {
                    this.mappingsListView.SelectedIndexChanged -= handler;
                    this.mappingsListView.RetrieveVirtualItem -= handler2;
                }
                this.mappingsListView = value;
                if (this.mappingsListView != null)
                {
                    this.mappingsListView.SelectedIndexChanged += handler;
                    this.mappingsListView.RetrieveVirtualItem += handler2;
                }
            }
        }

        private Button RefreshButton
        {
            get
            {
                return this.refreshButton;
            }
            // The same detach-then-attach pattern as MappingsListView, applied to the Refresh
            // button's Click event.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(this.OnRefreshButtonClick);
                if (this.refreshButton != null)
                {
                    this.refreshButton.Click -= handler;
                }
                this.refreshButton = value;
                if (this.refreshButton != null)
                {
                    this.refreshButton.Click += handler;
                }
            }
        }

        private Button RemovePortMappingButton
        {
            get
            {
                return this.removeButton;
            }
            // The same detach-then-attach pattern, applied to the remove button's Click event.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(this.OnRemoveButtonClick);
                if (this.removeButton != null)
                {
                    this.removeButton.Click -= handler;
                }
                this.removeButton = value;
                if (this.removeButton != null)
                {
                    this.removeButton.Click += handler;
                }
            }
        }

        public MappingsForm()
        {
            this.Load += new EventHandler(this.OnLoad);
            this.FormClosing += new FormClosingEventHandler(this.OnClosing);
            this.components = null;
            this.InitializeComponent();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            this.internalListViewItems = new List<ListViewItem>();
            // Replaces the placeholder address set in InitializeComponent with the registry's
            // server address.
            this.pmpServerIpLabel.Text = MappingRegistry.GetInstance().GetServerAddress().ToString();
            // The subscription is made before RefreshMappings, so the result of the first refresh
            // is delivered to this form.
            MappingRegistry.GetInstance().MappingsChanged += new MappingRegistry.MappingsChangedHandler(this.OnPortMappingsRefresh);
            this.RefreshMappings();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // A new delegate to the same method matches the one added in OnLoad, so this
            // unsubscribes it. This keeps the singleton registry from calling into a closed form.
            MappingRegistry.GetInstance().MappingsChanged -= new MappingRegistry.MappingsChangedHandler(this.OnPortMappingsRefresh);
        }

        private void RefreshMappings()
        {
            // The busy image and the disabled button are reset only in OnPortMappingsRefresh, so
            // they stay in this state until the registry raises MappingsChanged.
            this.pmpRefreshingPictureBox.Visible = true;
            this.refreshButton.Enabled = false;
            MappingRegistry.GetInstance().StartRefresh();
        }

        private void OnRemoveButtonClick(object sender, EventArgs e)
        {
            if (this.mappingsListView.SelectedIndices.Count > 0)
            {
                // Only the first selected index is used, and it indexes internalListViewItems
                // directly because the view is virtual. The list is not changed here; rows change
                // only when OnPortMappingsRefresh runs.
                PeerInfo item = (PeerInfo) this.internalListViewItems[this.mappingsListView.SelectedIndices[0]].Tag;
                MappingRegistry.GetInstance().RemovePeer(item);
            }
        }

        private void OnRefreshButtonClick(object sender, EventArgs e)
        {
            this.RefreshMappings();
        }

        private void OnPortMappingsRefresh(MappingRegistry client, List<PeerInfo> existingMappings)
        {
            this.mappingsListView.BeginUpdate();
            // The rows are rebuilt from scratch on each event, so mappings that are no longer
            // reported disappear from the view.
            this.internalListViewItems.Clear();
            foreach (PeerInfo mapping in existingMappings)
            {
                string str;
                // Only the exact value MappingOwner.Tcp shows "TCP"; every other flag value is
                // labelled "UDP".
                if (mapping.GetFlags() == MappingOwner.Tcp)
                {
                    str = "TCP";
                }
                else
                {
                    str = "UDP";
                }
                ListViewItem item = new ListViewItem(str);
                item.SubItems.Add(mapping.GetExternalPort().ToString());
                item.SubItems.Add(mapping.GetAddress().ToString());
                item.SubItems.Add(mapping.GetInternalPort().ToString());
                item.SubItems.Add(mapping.GetIdentity());
                // The Tag keeps the PeerInfo so OnRemoveButtonClick can recover the mapping from a
                // row.
                item.Tag = mapping;
                this.internalListViewItems.Add(item);
            }
            // The view only requests indices below this size. For example, three mappings give
            // rows 0 to 2, and an empty list gives no rows.
            this.mappingsListView.VirtualListSize = this.internalListViewItems.Count;
            this.mappingsListView.EndUpdate();
            this.pmpRefreshingPictureBox.Visible = false;
            this.refreshButton.Enabled = true;
        }

        private void OnItemRetrieve(object sender, RetrieveVirtualItemEventArgs args)
        {
            args.Item = this.GetItem(args.ItemIndex);
        }

        private ListViewItem GetItem(int index)
        {
            // Returns null for an index outside 0 to Count-1, for example when the view asks for a
            // row while the count is changing.
            if ((index < 0) || (index >= this.internalListViewItems.Count))
            {
                return null;
            }
            return this.internalListViewItems[index];
        }

        private void OnMappingSelectionChanged(object sender, EventArgs e)
        {
            // The remove button starts disabled and is enabled only while at least one row is
            // selected.
            this.removeButton.Enabled = this.mappingsListView.SelectedIndices.Count > 0;
        }
    }
}
