using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVex
{
    /// <summary>
    /// A reader window: a Browser.Local.WebBrowser filling the form. Create is called on CEF's UI
    /// thread (OpenReaderTask), which shows, sizes and titles the form.
    /// </summary>
    public class ReaderForm : Form
    {
        private static Dictionary<string, ReaderForm> forms = new Dictionary<string, ReaderForm>();

        private Browser.Local.WebBrowser webBrowser1;

        /// <summary>
        /// The open reader of that frame name if there is one, else a new one at url.
        /// </summary>
        public static ReaderForm Create(string name, string url)
        {
            if (name == null)
            {
                name = "";
            }
            ReaderForm form;
            if (forms.TryGetValue(name, out form) && !form.IsDisposed)
            {
                return form;
            }
            form = new ReaderForm(url);
            forms[name] = form;
            form.FormClosed += (sender, e) =>
            {
                if (forms.ContainsKey(name) && forms[name] == form)
                {
                    forms.Remove(name);
                }
            };
            return form;
        }

        private ReaderForm(string url)
        {
            this.webBrowser1 = new Browser.Local.WebBrowser();
            this.webBrowser1.Dock = DockStyle.Fill;
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.StartUrl = url;

            this.ClientSize = new Size(1024, 700);
            this.Controls.Add(this.webBrowser1);
            this.Name = "ReaderForm";
            this.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
