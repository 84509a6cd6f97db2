/*
 * Shows one book download in the downloads window and drives it through a Lib.Downloads core. A
 * row is either made empty by create and then given a JSON description by NewTask, or built by all
 * for each core already listed. bind subscribes to the core's events from another thread, re-posts
 * them to the UI thread and turns them into state, title, lesson and progress updates. The State
 * setter funnels every state change into ChangeStateUI, which lays out labels and buttons per
 * state. Clicks call the core's Pause, Start or Remove, and the Removed event disposes the row,
 * which detaches the handlers.
 */
using GaldaVex.Lib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DownloadState = GaldaVex.Lib.Downloads.DownloadState;

namespace GaldaVex
{
    /// <summary>
    /// One book in the downloads window: its title, state and lesson i/n, the lesson's progress,
    /// run/pause and remove. Bound to a Lib.Downloads as MaterialDownloadItem is to its
    /// MaterialDownloads.
    /// </summary>
    public class DownloadItem : UserControl
    {
        private TableLayoutPanel tableLayoutPanel1;
        private Label lblTitle;
        private Label lblStatus;
        private ProgressBar progressBar1;
        private Button btnRunStop;
        private Button btnRemove;

        /// <summary>
        /// Set by NewTask or all before anything else uses it. The handlers and both button clicks
        /// dereference it.
        /// </summary>
        private Downloads core = null;
        /// <summary>
        /// Lesson label such as "第3/10课", filled by IndexChange. It stays empty until the first
        /// index change, so Downloading and Pause texts then show no lesson.
        /// </summary>
        private string lesson = "";

        public DownloadItem()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.lblTitle = new Label();
            this.lblStatus = new Label();
            this.progressBar1 = new ProgressBar();
            this.btnRunStop = new Button();
            this.btnRemove = new Button();

            // The first column takes the spare width and the two button columns size to their
            // buttons. The title is docked to the bottom of the top half row and the status to the
            // top of the bottom half row, so both hug the auto-height progress row. The buttons
            // span all three rows, and Anchor None centres them.
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.lblTitle, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.progressBar1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lblStatus, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.btnRunStop, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnRemove, 2, 0);
            this.tableLayoutPanel1.SetRowSpan(this.btnRunStop, 3);
            this.tableLayoutPanel1.SetRowSpan(this.btnRemove, 3);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";

            this.lblTitle.AutoEllipsis = true;
            this.lblTitle.Dock = DockStyle.Bottom;
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Text = "";
            this.lblTitle.TextAlign = ContentAlignment.BottomLeft;

            this.progressBar1.Dock = DockStyle.Fill;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Height = 16;

            this.lblStatus.Dock = DockStyle.Top;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Text = "";

            this.btnRunStop.Anchor = AnchorStyles.None;
            this.btnRunStop.Name = "btnRunStop";
            this.btnRunStop.Size = new Size(50, 23);
            this.btnRunStop.Text = "暂停";
            this.btnRunStop.Click += btnRunStop_Click;

            this.btnRemove.Anchor = AnchorStyles.None;
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new Size(50, 23);
            this.btnRemove.Text = "删除";
            this.btnRemove.Click += btnRemove_Click;

            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(1);
            this.Name = "DownloadItem";
            this.Size = new Size(470, 70);
        }

        /// <summary>
        /// Starts in Prepare, with the buttons hidden until the core reports.
        /// </summary>
        public static DownloadItem create()
        {
            // Moving from the initial UnInitialized to Prepare runs ChangeStateUI directly, since
            // no handle exists yet. That hides the progress bar and both buttons.
            return new DownloadItem()
            {
                State = DownloadState.Prepare
            };
        }

        /// <summary>
        /// Handlers are attached before New, whose thread raises the first events at once.
        /// </summary>
        public void NewTask(string json)
        {
            core = new Downloads();
            core.json = json;
            // Handlers must be attached before New starts the core's thread.
            bind(this);

            core.New(json);
        }

        /// <summary>
        /// One row per book in Lib.Downloads.List, showing its current state.
        /// </summary>
        public static List<DownloadItem> all()
        {
            List<DownloadItem> ls = new List<DownloadItem>();
            foreach (var d in Downloads.List)
            {
                var i = new DownloadItem();
                i.core = d;
                // If the core's state differs from UnInitialized, the setter already lays out the
                // row synchronously, because the new row has no handle.
                i.State = d.State;
                i.lblTitle.Text = d.book.name;

                // Run again so the layout is applied even when d.State equals UnInitialized, for
                // which the setter does nothing.
                i.ChangeStateUI();
                bind(i);

                ls.Add(i);
            }
            return ls;
        }

        private DownloadState state = DownloadState.UnInitialized;

        private DownloadState State
        {
            get { return state; }
            set
            {
                // After disposal only the value is kept; touching the disposed controls would
                // throw.
                if (IsDisposed)
                {
                    state = value;
                    return;
                }
                // Repeated reports of the same state cause no relayout.
                if (state != value)
                {
                    state = value;
                    // BeginInvoke needs a window handle. Before the row is shown there is none,
                    // and the caller is already on the creating thread.
                    if (IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(ChangeStateUI));
                    }
                    else
                    {
                        ChangeStateUI();
                    }
                }
            }
        }

        /// <summary>
        /// Each core event is marshalled to the row's thread with BeginInvoke and dropped once the
        /// row is disposed or disposing.
        /// </summary>
        private static void bind(DownloadItem item)
        {
            // Declared before being assigned so the lambda can pass itself to BeginInvoke. Each
            // handler below uses the same pattern.
            Action<DownloadState, string> prepare_complete = null;
            prepare_complete = (__state, __errmsg) =>
            {
                // BeginInvoke on a disposed control throws, so events arriving after disposal are
                // dropped.
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                // An event raised on the core's thread is re-posted with the same arguments. On
                // the UI thread InvokeRequired is false, so the second pass runs the else branch.
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(prepare_complete, __state, __errmsg);
                }
                else
                {
                    // A rejected book (a bad description, or one already in the list) takes its
                    // row away.
                    if (__state == DownloadState.Error)
                    {
                        // Clearing Parent takes the row out of the flow panel before it is
                        // disposed and the message box blocks.
                        item.Parent = null;
                        item.Dispose();
                        MessageBox.Show(__errmsg, "提示");
                        return;
                    }
                    // Replaces the placeholder title set for Prepare with the book's name.
                    item.lblTitle.Text = item.core.book.name;
                }
            };
            item.core.PrepareComplete += prepare_complete;

            Action<DownloadState> state_change = null;
            state_change = (__state) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(state_change, __state);
                }
                else
                {
                    item.State = __state;
                }
            };
            item.core.StateChange += state_change;

            Action<int, int, Downloads.App> index_change = null;
            index_change = (__index, __total, __app) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(index_change, __index, __total, __app);
                }
                else
                {
                    // Index is zero-based: index 2 with total 10 gives "第3/10课".
                    item.lesson = string.Format("第{0}/{1}课", __index + 1, __total);
                    // The bar jumps to the new lesson's own progress rather than resetting to
                    // zero.
                    item.progressBar1.Value = __app.PercentComplete;
                    item.lblStatus.Text = "下载中... " + item.lesson;
                }
            };
            item.core.IndexChange += index_change;

            Action<int, long, long, Downloads.App> progress_change = null;
            progress_change = (__percent, __receive, __total, __app) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(progress_change, __percent, __receive, __total, __app);
                }
                else
                {
                    // ProgressBar's default range is 0 to 100, so the percent is used unscaled.
                    item.progressBar1.Value = __percent;
                    item.lblStatus.Text = string.Format("下载中... {0}  [{1}%]  {2}/{3}", item.lesson, __percent, Downloads.FormatFileSize(__receive), Downloads.FormatFileSize(__total));
                }
            };
            item.core.ProgressChange += progress_change;

            Action<string, DownloadState> onerror = null;
            onerror = (__msg, __state) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(onerror, __msg, __state);
                }
                else
                {
                    // The message replaces the status text. A later state change may overwrite it,
                    // except for Error, which leaves lblStatus alone.
                    item.lblStatus.Text = __msg;
                }
            };
            item.core.Error += onerror;

            Action<bool> removed = null;
            removed = (ok) =>
            {
                if (item.IsDisposed || item.Disposing)
                {
                    return;
                }
                if (item.InvokeRequired)
                {
                    item.BeginInvoke(removed, ok);
                }
                else
                {
                    // On success the row leaves the panel, the core is disposed, and disposing the
                    // row fires the Disposed handler that detaches these events.
                    if (ok)
                    {
                        item.Parent = null;
                        item.core.Dispose();
                        item.Dispose();
                    }
                    else
                    {
                        // btnRemove_Click disabled the button. Re-enabling it lets the user retry
                        // the removal.
                        item.btnRemove.Enabled = true;
                        item.lblStatus.Text = "删除失败！";
                    }
                }
            };
            item.core.Removed += removed;

            // Disposing a row detaches its handlers and pauses its book, as a material row does.
            EventHandler ondispose = null;
            // Runs once, when the row is disposed. All six handlers come off, so the core's later
            // events no longer reach this row's closures.
            ondispose = (object o, EventArgs e) =>
            {
                item.core.PrepareComplete -= prepare_complete;
                item.core.StateChange -= state_change;
                item.core.IndexChange -= index_change;
                item.core.ProgressChange -= progress_change;
                item.core.Error -= onerror;
                item.core.Removed -= removed;

                item.core.Pause();
            };
            item.Disposed += ondispose;
        }

        /// <summary>
        /// Every state change enables btnRunStop again. Error keeps the message set by the Error
        /// handler; CheckSpace, WriteDB and UnZip leave the row as it is.
        /// </summary>
        private void ChangeStateUI()
        {
            // Needed because BeginInvoke can queue this call before the row is disposed.
            if (this.IsDisposed || this.Disposing)
            {
                return;
            }
            btnRunStop.Enabled = true;
            switch (State)
            {
                // Before the core has a book there is nothing to pause or remove, so only the
                // placeholder title shows.
                case DownloadState.Prepare:
                    lblTitle.Text = "获取下载地址...";
                    lblStatus.Text = "";
                    progressBar1.Visible = false;
                    btnRunStop.Visible = false;
                    btnRemove.Visible = false;
                    break;
                case DownloadState.CheckSpace:
                    lblStatus.Text = "检查磁盘空间...";
                    break;
                case DownloadState.WriteDB:
                    break;
                // A queued book can be paused or removed.
                case DownloadState.Wait:
                    lblStatus.Text = "排队中...";
                    progressBar1.Visible = true;
                    btnRunStop.Text = "暂停";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = true;
                    break;
                // Remove is hidden while downloading, so a book has to be paused before it can be
                // deleted.
                case DownloadState.Downloading:
                    lblStatus.Text = "下载中... " + lesson;
                    progressBar1.Visible = true;
                    btnRunStop.Text = "暂停";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = false;
                    break;
                case DownloadState.Pause:
                    lblStatus.Text = "已暂停 " + lesson;
                    progressBar1.Visible = true;
                    btnRunStop.Text = "开始";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = true;
                    break;
                case DownloadState.UnZip:
                    break;
                // Only removal is left for a finished book.
                case DownloadState.Complete:
                    lblStatus.Text = "已完成";
                    progressBar1.Visible = false;
                    btnRunStop.Visible = false;
                    btnRemove.Visible = true;
                    break;
                // Error offers Start, which btnRunStop_Click turns into core.Start().
                case DownloadState.Error:
                    progressBar1.Visible = false;
                    btnRunStop.Text = "开始";
                    btnRunStop.Visible = true;
                    btnRemove.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// The button stays disabled until the next state change.
        /// </summary>
        private void btnRunStop_Click(object sender, EventArgs e)
        {
            // Other states do nothing here. The button is hidden in Prepare and Complete.
            switch (State)
            {
                case DownloadState.Wait:
                case DownloadState.Downloading:
                    // Disabling before the call stops a second click from sending Pause again
                    // before the new state arrives.
                    btnRunStop.Enabled = false;
                    core.Pause();
                    break;
                case DownloadState.Pause:
                case DownloadState.Error:
                    btnRunStop.Enabled = false;
                    core.Start();
                    break;
            }
        }

        /// <summary>
        /// Removing a book deletes its folder as well (Downloads.Remove), so it is asked first.
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            string text = "即将删除“" + core.book.name + "”！\r\n\r\n";
            text += "确定删除该书及已下载的文件吗？";
            // Button2 makes Cancel the default, so pressing Enter does not delete.
            var res = MessageBox.Show(text, "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (res == DialogResult.OK)
            {
                // The row stays disabled, showing the deleting text, until the Removed event
                // reports success or failure.
                btnRemove.Enabled = false;
                lblStatus.Text = "删除中...";
                core.Remove();
            }
        }
    }
}
