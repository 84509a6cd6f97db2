/*
 * Builds a fixed-size confirmation dialog in code: the caller's message, a checkbox for also
 * deleting the downloaded file, and OK and Cancel buttons. Each button closes the dialog with its
 * own DialogResult. After ShowDialog returns, the caller reads AllowDeleteFile to decide whether
 * the file goes too.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVex
{
    /// <summary>
    /// Asks before a finished download is removed from the list, and whether its file goes too.
    /// </summary>
    public class DeleteForm : Form
    {
        private Label lblText;
        private CheckBox chkDeleteFile;
        private Button btnOK;
        private Button btnCancel;

        public DeleteForm(string text)
        {
            this.lblText = new Label();
            this.chkDeleteFile = new CheckBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();

            // Label AutoSize is off by default in code, so a long message wraps inside this 336×72
            // box instead of widening the dialog.
            this.lblText.Location = new Point(12, 12);
            this.lblText.Name = "lblText";
            this.lblText.Size = new Size(336, 72);
            this.lblText.Text = text;

            this.chkDeleteFile.AutoSize = true;
            this.chkDeleteFile.Location = new Point(12, 92);
            this.chkDeleteFile.Name = "chkDeleteFile";
            this.chkDeleteFile.Text = "同时删除已下载的文件";

            // With DialogResult set, a click closes a modal dialog and ShowDialog returns this
            // value, without a click handler.
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(192, 124);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.Text = "确定";

            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(273, 124);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.Text = "取消";

            // Enter triggers OK and Esc triggers Cancel.
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(360, 160);
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.chkDeleteFile);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeleteForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "删除确认";
        }

        /// <summary>
        /// Only meaningful once the dialog has returned OK. The checkbox starts unchecked, so the
        /// default keeps the file.
        /// </summary>
        public bool AllowDeleteFile
        {
            get { return chkDeleteFile.Checked; }
        }
    }
}
