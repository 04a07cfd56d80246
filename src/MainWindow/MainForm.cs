/*
 * Lets the user add and remove forwards and switch mapping on and off, handing each change to the
 * MappingRegistry instance, which asks its scanner to rescan. Loading subscribes to the registry's
 * events and starts a primary scan; closing unsubscribes and runs the registry's cleanup. Each
 * list row keeps its PortMapping in Tag and is redrawn by ShowMapping whenever the registry
 * reports that mapping changed. A progress icon is visible from a scan's start until the registry
 * reports the router's table.
 */
namespace MainWindow
{
    using App.PortMapping;
    using Forms;
    using Mappings;
    using Network;
    using Owners;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Lists this program's forwards with their state, adds and removes them, and switches
    /// mapping on and off.
    /// </summary>
    public class MainForm : Form
    {
        private IContainer components;
        private ListView mappingsListView;
        private ColumnHeader stateColumnHeader;
        private ColumnHeader protocolColumnHeader;
        private ColumnHeader internalPortColumnHeader;
        private ColumnHeader requestedPortColumnHeader;
        private ColumnHeader mappedPortColumnHeader;
        /// <summary>
        /// Images are keyed by EntryStatus names, so a row picks its dot from its mapping's state
        /// name.
        /// </summary>
        private ImageList stateImageList;
        private Button removeButton;
        private Label internalPortLabel;
        private NumericUpDown internalPortUpDown;
        private Label externalPortLabel;
        private NumericUpDown externalPortUpDown;
        private ComboBox protocolComboBox;
        private Button addButton;
        private CheckBox mappingEnabledCheckBox;
        private PictureBox progressPictureBox;
        private Button mappingsButton;
        private Button aboutButton;

        public MainForm()
        {
            this.components = null;
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // The container owns stateImageList, the one component created with it here.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The port pickers run from 1 to 65535, so their values always fit the ushort casts in
        /// OnAddButtonClick. The checkbox is checked before its CheckedChanged handler is attached,
        /// so building the form never calls SetMappingEnabled, and checked matches the registry's
        /// starting state of mapping enabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.mappingsListView = new ListView();
            this.stateColumnHeader = new ColumnHeader();
            this.protocolColumnHeader = new ColumnHeader();
            this.internalPortColumnHeader = new ColumnHeader();
            this.requestedPortColumnHeader = new ColumnHeader();
            this.mappedPortColumnHeader = new ColumnHeader();
            this.stateImageList = new ImageList(this.components);
            this.removeButton = new Button();
            this.internalPortLabel = new Label();
            this.internalPortUpDown = new NumericUpDown();
            this.externalPortLabel = new Label();
            this.externalPortUpDown = new NumericUpDown();
            this.protocolComboBox = new ComboBox();
            this.addButton = new Button();
            this.mappingEnabledCheckBox = new CheckBox();
            this.progressPictureBox = new PictureBox();
            this.mappingsButton = new Button();
            this.aboutButton = new Button();
            ((ISupportInitialize) this.internalPortUpDown).BeginInit();
            ((ISupportInitialize) this.externalPortUpDown).BeginInit();
            ((ISupportInitialize) this.progressPictureBox).BeginInit();
            this.SuspendLayout();
            this.stateImageList.Images.Add(Entries.EntryStatus.Active.ToString(), Resources.DotGreen);
            this.stateImageList.Images.Add(Entries.EntryStatus.Pending.ToString(), Resources.DotYellow);
            this.stateImageList.Images.Add(Entries.EntryStatus.Inactive.ToString(), Resources.DotRed);
            this.mappingsListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.mappingsListView.Columns.AddRange(new ColumnHeader[] { this.stateColumnHeader, this.protocolColumnHeader, this.internalPortColumnHeader, this.requestedPortColumnHeader, this.mappedPortColumnHeader });
            this.mappingsListView.FullRowSelect = true;
            this.mappingsListView.HideSelection = false;
            this.mappingsListView.Location = new Point(12, 12);
            this.mappingsListView.MultiSelect = false;
            this.mappingsListView.Name = "mappingsListView";
            this.mappingsListView.Size = new Size(496, 200);
            this.mappingsListView.SmallImageList = this.stateImageList;
            this.mappingsListView.TabIndex = 0;
            this.mappingsListView.View = View.Details;
            this.mappingsListView.SelectedIndexChanged += new EventHandler(this.OnMappingSelectionChanged);
            this.stateColumnHeader.Text = "State";
            this.stateColumnHeader.Width = 90;
            this.protocolColumnHeader.Text = "Protocol";
            this.protocolColumnHeader.Width = 80;
            this.internalPortColumnHeader.Text = "Internal Port";
            this.internalPortColumnHeader.Width = 90;
            this.requestedPortColumnHeader.Text = "Requested Port";
            this.requestedPortColumnHeader.Width = 100;
            this.mappedPortColumnHeader.Text = "Mapped Port";
            this.mappedPortColumnHeader.Width = 90;
            this.removeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.removeButton.Enabled = false;
            this.removeButton.Image = Resources.minus;
            this.removeButton.Location = new Point(12, 218);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new Size(27, 23);
            this.removeButton.TabIndex = 1;
            this.removeButton.Click += new EventHandler(this.OnRemoveButtonClick);
            this.internalPortLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.internalPortLabel.AutoSize = true;
            this.internalPortLabel.Location = new Point(60, 223);
            this.internalPortLabel.Name = "internalPortLabel";
            this.internalPortLabel.Text = "Internal port:";
            this.internalPortUpDown.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.internalPortUpDown.Location = new Point(135, 220);
            this.internalPortUpDown.Maximum = 65535;
            this.internalPortUpDown.Minimum = 1;
            this.internalPortUpDown.Name = "internalPortUpDown";
            this.internalPortUpDown.Size = new Size(65, 20);
            this.internalPortUpDown.TabIndex = 2;
            this.internalPortUpDown.Value = 8080;
            this.externalPortLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.externalPortLabel.AutoSize = true;
            this.externalPortLabel.Location = new Point(210, 223);
            this.externalPortLabel.Name = "externalPortLabel";
            this.externalPortLabel.Text = "External port:";
            this.externalPortUpDown.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.externalPortUpDown.Location = new Point(285, 220);
            this.externalPortUpDown.Maximum = 65535;
            this.externalPortUpDown.Minimum = 1;
            this.externalPortUpDown.Name = "externalPortUpDown";
            this.externalPortUpDown.Size = new Size(65, 20);
            this.externalPortUpDown.TabIndex = 3;
            this.externalPortUpDown.Value = 8080;
            this.protocolComboBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.protocolComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.protocolComboBox.Items.AddRange(new object[] { "TCP", "UDP", "TCP+UDP" });
            this.protocolComboBox.Location = new Point(360, 220);
            this.protocolComboBox.Name = "protocolComboBox";
            this.protocolComboBox.Size = new Size(80, 21);
            this.protocolComboBox.TabIndex = 4;
            this.protocolComboBox.SelectedIndex = 0;
            this.addButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.addButton.Image = Resources.PlusIcon;
            this.addButton.Location = new Point(448, 218);
            this.addButton.Name = "addButton";
            this.addButton.Size = new Size(27, 23);
            this.addButton.TabIndex = 5;
            this.addButton.Click += new EventHandler(this.OnAddButtonClick);
            this.mappingEnabledCheckBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.mappingEnabledCheckBox.AutoSize = true;
            this.mappingEnabledCheckBox.Checked = true;
            this.mappingEnabledCheckBox.Location = new Point(12, 256);
            this.mappingEnabledCheckBox.Name = "mappingEnabledCheckBox";
            this.mappingEnabledCheckBox.TabIndex = 6;
            this.mappingEnabledCheckBox.Text = "Enable port mapping";
            this.mappingEnabledCheckBox.CheckedChanged += new EventHandler(this.OnMappingEnabledChanged);
            this.progressPictureBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.progressPictureBox.Image = Resources.progress;
            this.progressPictureBox.Location = new Point(258, 256);
            this.progressPictureBox.Name = "progressPictureBox";
            this.progressPictureBox.Size = new Size(18, 18);
            this.progressPictureBox.TabStop = false;
            this.progressPictureBox.Visible = false;
            this.mappingsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.mappingsButton.Location = new Point(284, 252);
            this.mappingsButton.Name = "mappingsButton";
            this.mappingsButton.Size = new Size(130, 23);
            this.mappingsButton.TabIndex = 7;
            this.mappingsButton.Text = "Router Mappings...";
            this.mappingsButton.Click += new EventHandler(this.OnMappingsButtonClick);
            this.aboutButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.aboutButton.Location = new Point(420, 252);
            this.aboutButton.Name = "aboutButton";
            this.aboutButton.Size = new Size(88, 23);
            this.aboutButton.TabIndex = 8;
            this.aboutButton.Text = "About...";
            this.aboutButton.Click += new EventHandler(this.OnAboutButtonClick);
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(520, 287);
            this.Controls.Add(this.aboutButton);
            this.Controls.Add(this.mappingsButton);
            this.Controls.Add(this.progressPictureBox);
            this.Controls.Add(this.mappingEnabledCheckBox);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.protocolComboBox);
            this.Controls.Add(this.externalPortUpDown);
            this.Controls.Add(this.externalPortLabel);
            this.Controls.Add(this.internalPortUpDown);
            this.Controls.Add(this.internalPortLabel);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.mappingsListView);
            this.MinimumSize = new Size(536, 200);
            this.Name = "MainForm";
            this.Text = "Port Forwards";
            this.Load += new EventHandler(this.OnLoad);
            this.FormClosing += new FormClosingEventHandler(this.OnClosing);
            ((ISupportInitialize) this.internalPortUpDown).EndInit();
            ((ISupportInitialize) this.externalPortUpDown).EndInit();
            ((ISupportInitialize) this.progressPictureBox).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            MappingRegistry registry = MappingRegistry.GetInstance();
            registry.MappingChanged += new MappingRegistry.MappingChangedHandler(this.OnMappingChanged);
            registry.ScanStarting += new MappingRegistry.ScanStartingHandler(this.OnScanStarting);
            registry.MappingsChanged += new MappingRegistry.MappingsChangedHandler(this.OnScanCompleted);
            // Started only after subscribing, so the first scan's ScanStarting and MappingsChanged
            // reach this form.
            registry.StartPrimaryScan();
        }

        /// <summary>
        /// Detaches from the registry before the cleanup, which removes this program's forwards
        /// from the router and waits for a running scan.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            MappingRegistry registry = MappingRegistry.GetInstance();
            // Removing a newly built delegate works because delegates compare equal by target and
            // method.
            registry.MappingChanged -= new MappingRegistry.MappingChangedHandler(this.OnMappingChanged);
            registry.ScanStarting -= new MappingRegistry.ScanStartingHandler(this.OnScanStarting);
            registry.MappingsChanged -= new MappingRegistry.MappingsChangedHandler(this.OnScanCompleted);
            registry.CleanUpEntries();
        }

        /// <summary>
        /// The combo box's items are in MappingOwner's bit order: TCP, UDP, then both.
        /// </summary>
        private void OnAddButtonClick(object sender, EventArgs e)
        {
            // Index 0 (TCP) gives owner 1, index 1 (UDP) gives 2, and index 2 (TCP+UDP) gives 3.
            PortMapping mapping = new PortMapping((ushort) this.internalPortUpDown.Value, (ushort) this.externalPortUpDown.Value, (MappingOwner) (this.protocolComboBox.SelectedIndex + 1));
            // Five empty cells, one per column, so ShowMapping can fill SubItems 1 to 4.
            ListViewItem item = new ListViewItem(new string[5]);
            item.Tag = mapping;
            this.ShowMapping(item);
            // The row is in the list before AddMapping restarts a scan, so OnMappingChanged can
            // find it.
            this.mappingsListView.Items.Add(item);
            MappingRegistry.GetInstance().AddMapping(mapping);
        }

        private void OnRemoveButtonClick(object sender, EventArgs e)
        {
            // MultiSelect is off, so at most one row is selected; with none, nothing happens.
            if (this.mappingsListView.SelectedItems.Count > 0)
            {
                ListViewItem item = this.mappingsListView.SelectedItems[0];
                this.mappingsListView.Items.Remove(item);
                // The registry queues the mapping for the next scan to delete from the router.
                MappingRegistry.GetInstance().RemoveMapping((PortMapping) item.Tag);
            }
        }

        private void OnMappingSelectionChanged(object sender, EventArgs e)
        {
            this.removeButton.Enabled = this.mappingsListView.SelectedItems.Count > 0;
        }

        private void OnMappingEnabledChanged(object sender, EventArgs e)
        {
            MappingRegistry.GetInstance().SetMappingEnabled(this.mappingEnabledCheckBox.Checked);
        }

        private void OnMappingsButtonClick(object sender, EventArgs e)
        {
            FormLocator.FocusOrOpenMappingsForm();
        }

        private void OnAboutButtonClick(object sender, EventArgs e)
        {
            FormLocator.FocusOrOpenAboutForm();
        }

        private void OnMappingChanged(MappingRegistry client, PortMapping mapping)
        {
            foreach (ListViewItem item in this.mappingsListView.Items)
            {
                // Tag is compared by reference, so only the row holding this very PortMapping
                // object is redrawn.
                if (item.Tag == mapping)
                {
                    this.ShowMapping(item);
                }
            }
        }

        private void OnScanStarting(MappingRegistry client)
        {
            // The icon stays visible until OnScanCompleted hides it.
            this.progressPictureBox.Visible = true;
        }

        private void OnScanCompleted(MappingRegistry client, List<PeerInfo> existingMappings)
        {
            this.progressPictureBox.Visible = false;
        }

        /// <summary>
        /// The state shows as its dot and its name; a mapped port of 0 means none.
        /// </summary>
        private void ShowMapping(ListViewItem item)
        {
            PortMapping mapping = (PortMapping) item.Tag;
            // Matches the keys given to stateImageList in InitializeComponent.
            item.ImageKey = mapping.GetState().ToString();
            item.Text = mapping.GetState().ToString();
            item.SubItems[1].Text = mapping.GetOwner().ToString().ToUpperInvariant();
            item.SubItems[2].Text = mapping.GetInternalPort().ToString();
            item.SubItems[3].Text = mapping.GetRequestedPort().ToString();
            item.SubItems[4].Text = mapping.GetMappedPort() == 0 ? "" : mapping.GetMappedPort().ToString();
        }
    }
}
