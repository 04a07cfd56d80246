/*
 * A fixed-size dialog labelled with Application.ProductName and ProductVersion; its OK button,
 * which is also the accept button for Enter, returns DialogResult.OK and closes the form.
 */
namespace AboutWindow
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public class AboutForm : Form
    {
        private Label productLabel;
        private Button closeButton;

        public AboutForm()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.productLabel = new Label();
            this.closeButton = new Button();
            this.SuspendLayout();
            this.productLabel.AutoSize = true;
            this.productLabel.Location = new Point(12, 15);
            this.productLabel.Name = "productLabel";
            this.productLabel.Text = Application.ProductName + " " + Application.ProductVersion;
            this.closeButton.DialogResult = DialogResult.OK;
            this.closeButton.Location = new Point(197, 45);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.TabIndex = 0;
            this.closeButton.Text = "OK";
            this.closeButton.Click += new EventHandler(this.OnCloseButtonClick);
            this.AcceptButton = this.closeButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 80);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.productLabel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.Text = "About";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void OnCloseButtonClick(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
