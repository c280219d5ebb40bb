/*
 * The main window: a log text box filling the middle, the daily panel docked on top and a status
 * label at the bottom. It implements MessageOut and is passed to NicoDaily through DailyControl.
 * Its Write methods may be called from any thread because they marshal through RunOnUi.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NicoTools;

namespace nicorank
{
    public class FormMain : Form, MessageOut
    {
        internal NicoNetwork network_ = new NicoNetwork();
        private CancelObject cancel_object_ = new CancelObject();
        internal DailyControl daily_control_;
        internal TextBox log_box_ = new TextBox();
        private Label status_label_ = new Label();

        public FormMain()
        {
            Text = "nicorank";
            ClientSize = new Size(960, 720);
            log_box_.Multiline = true;
            log_box_.ReadOnly = true;
            log_box_.ScrollBars = ScrollBars.Vertical;
            log_box_.Dock = DockStyle.Fill;
            status_label_.Dock = DockStyle.Bottom;
            daily_control_ = new DailyControl(this, network_, cancel_object_);
            daily_control_.Dock = DockStyle.Top;
            // The fill control is added first because WinForms docks the last-added control first,
            // so the log box takes only the space the top and bottom controls leave.
            Controls.Add(log_box_);
            Controls.Add(daily_control_);
            Controls.Add(status_label_);
        }

        public void Write(string text)
        {
            RunOnUi(this, () => log_box_.AppendText(text));
        }

        public void WriteLine(string text)
        {
            Write(text + "\r\n");
        }

        public void SetDownloadInfo(string text)
        {
            RunOnUi(this, () => status_label_.Text = text);
        }

        // Runs the action on the control's thread, as worker threads may not touch it.
        internal static void RunOnUi(Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                // Invoke blocks the worker until the UI thread has run the action.
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
