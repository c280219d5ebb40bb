/*
 * Builds the daily panel: text boxes and options in a flow layout, a date picker whose changes
 * recompute the schedule in times_label_, and one button per NicoDaily job. Each button starts its
 * job on a new thread and logs an exception's message to the form. NicoDaily calls back through
 * the Inform methods. These log through the form and, after a sum-up or upload, move the date
 * picker to the next day, which in turn refreshes the schedule.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using IJLib;
using NicoTools;

namespace nicorank
{
    public class DailyControl : UserControl
    {
        private FormMain form_;
        internal NicoDaily nico_daily_;
        private FlowLayoutPanel panel_ = new FlowLayoutPanel();
        private TextBox mail_box_;
        private TextBox password_box_;
        internal DateTimePicker day_picker_ = new DateTimePicker();
        internal Label times_label_ = new Label();
        private Label menc_label_ = new Label();
        private CheckBox dl_flv_check_ = new CheckBox();
        private CheckBox adding_pv_check_ = new CheckBox();
        private TextBox pv_box_;
        private TextBox ichinen_input_box_;
        private TextBox ichinen_output_box_;
        private TextBox rank_pic_dir_box_;
        private TextBox generated_avi_box_;
        private TextBox vdm_path_box_;
        private TextBox template_dir_box_;

        public DailyControl(FormMain form, NicoNetwork network, CancelObject cancel_object)
        {
            form_ = form;
            // NicoDaily receives this control so that it can call the Inform methods below.
            nico_daily_ = new NicoDaily(network, cancel_object, form, this);
            Height = 330;
            panel_.Dock = DockStyle.Fill;
            Controls.Add(panel_);

            mail_box_ = AddTextBox("メールアドレス", 160);
            password_box_ = AddTextBox("パスワード", 100);
            password_box_.PasswordChar = '*';
            day_picker_.Format = DateTimePickerFormat.Short;
            // Setting the date from code also fires this, so InformDoneSumup and InformDoneUpload
            // refresh the schedule when they move the date.
            day_picker_.ValueChanged += (sender, e) => ShowTimes(day_picker_.Value);
            panel_.Controls.Add(day_picker_);
            times_label_.AutoSize = true;
            panel_.Controls.Add(times_label_);
            // A flow break ends the row, so the next control starts a new line.
            panel_.SetFlowBreak(times_label_, true);
            dl_flv_check_.Text = "動画もDL";
            adding_pv_check_.Text = "PV追加";
            panel_.Controls.Add(dl_flv_check_);
            panel_.Controls.Add(adding_pv_check_);
            pv_box_ = AddTextBox("PVの動画ID", 120);
            // Multiline so that each line can hold one PV video ID, which GetPvList splits apart.
            pv_box_.Multiline = true;
            pv_box_.Height = 60;
            ichinen_input_box_ = AddTextBox("一年リスト 入力", 200);
            ichinen_output_box_ = AddTextBox("出力", 200);
            panel_.SetFlowBreak(ichinen_output_box_, true);
            rank_pic_dir_box_ = AddTextBox("VirtualDub 画像フォルダ", 150);
            generated_avi_box_ = AddTextBox("出力avi", 150);
            vdm_path_box_ = AddTextBox("VirtualDub", 150);
            template_dir_box_ = AddTextBox("テンプレートフォルダ", 150);
            panel_.SetFlowBreak(template_dir_box_, true);

            // The lambdas read the boxes when the job runs, not when the button is created, so the
            // values current at the click are used.
            AddJob("SumupForPrepare", () => nico_daily_.SumupForPrepare(new NicoPathManager(), mail_box_.Text, password_box_.Text, dl_flv_check_.Checked));
            AddJob("ReSumupForPrepare", () => nico_daily_.ReSumupForPrepare(mail_box_.Text, password_box_.Text));
            AddJob("RunForPrepare", () => nico_daily_.RunForPrepare(mail_box_.Text, password_box_.Text, true));
            AddJob("Sumup", () => nico_daily_.Sumup(adding_pv_check_.Checked, GetPvList(), new NicoPathManager(), mail_box_.Text, password_box_.Text));
            AddJob("RemakeRankAfterSumup", () => nico_daily_.RemakeRankAfterSumup());
            AddJob("Remake", () => nico_daily_.Remake(adding_pv_check_.Checked, GetPvList(), new NicoPathManager(), mail_box_.Text, password_box_.Text));
            AddJob("Run", () => nico_daily_.Run(adding_pv_check_.Checked, GetPvList(), mail_box_.Text, password_box_.Text));
            AddJob("MakeDailyIchinenList", () => nico_daily_.MakeDailyIchinenList(new InputOutputOption(ichinen_input_box_.Text, ichinen_output_box_.Text)));
            AddJob("CalcWeeklyList", () => nico_daily_.CalcWeeklyList());
            AddJob("CheckDup", () => nico_daily_.CheckDup());
            // Func3 and Func4 start DownloadMylistDatabase and CountNicorankAppearances.
            AddJob("Func3", () => nico_daily_.DownloadMylistDatabase());
            AddJob("Func4", () => nico_daily_.CountNicorankAppearances());
            AddJob("RunVirtualDub", () => nico_daily_.RunVirtualDub(rank_pic_dir_box_.Text, generated_avi_box_.Text, vdm_path_box_.Text, template_dir_box_.Text));
            menc_label_.AutoSize = true;
            panel_.Controls.Add(menc_label_);

            // ValueChanged does not fire for the initial value, so the schedule is shown once
            // here.
            ShowTimes(day_picker_.Value);
        }

        public void InformMencWatching(string text)
        {
            // Called from worker threads, so the label is set through RunOnUi.
            FormMain.RunOnUi(this, () => menc_label_.Text = text);
        }

        public void InformDoneSumupPre()
        {
            form_.WriteLine("集計の準備が終わりました。");
        }

        public void InformDoneRunPre()
        {
            form_.WriteLine("動画の準備が終わりました。");
        }

        public void InformDoneSumup(DateTime next_day)
        {
            form_.WriteLine("集計が終わりました。");
            // Setting the picker on the UI thread fires ShowTimes for the next day.
            FormMain.RunOnUi(this, () => day_picker_.Value = next_day.Date);
        }

        public void InformDoneUpload(DateTime next_day)
        {
            form_.WriteLine("動画を作成しました。");
            FormMain.RunOnUi(this, () => day_picker_.Value = next_day.Date);
        }

        private void ShowTimes(DateTime day)
        {
            // The day is handed to NicoDaily before the five times are read back and shown as
            // month/day hour:minute.
            nico_daily_.SetStartTime(day);
            const string format = "MM/dd HH:mm";
            times_label_.Text = "ニュース " + nico_daily_.GetStartNewsTime().ToString(format) +
                "  DL " + nico_daily_.GetPreDlTime().ToString(format) +
                "  準備 " + nico_daily_.GetPreStartTime().ToString(format) +
                "  開始 " + nico_daily_.GetStartTime().ToString(format) +
                "  アップ " + nico_daily_.GetUploadTime().ToString(format);
        }

        private List<string> GetPvList()
        {
            // One entry per line of the PV box.
            return new List<string>(IJStringUtil.SplitWithCRLF(pv_box_.Text));
        }

        private TextBox AddTextBox(string caption, int width)
        {
            Label label = new Label();
            label.Text = caption;
            label.AutoSize = true;
            TextBox box = new TextBox();
            box.Width = width;
            // The caption label is added just before its box, so the two stay side by side in the
            // flow.
            panel_.Controls.Add(label);
            panel_.Controls.Add(box);
            return box;
        }

        // Each job runs on a worker thread; an exception's message goes to the log.
        private void AddJob(string caption, Action job)
        {
            Button button = new Button();
            button.Text = caption;
            button.AutoSize = true;
            // Each click starts a new thread, so jobs do not block the UI, and clicking again
            // starts another run alongside the first.
            button.Click += (sender, e) => new Thread(() =>
            {
                try
                {
                    job();
                }
                catch (Exception ex)
                {
                    // An unhandled exception on a worker thread would end the process, so it is
                    // caught here and only its message is logged, with the button caption.
                    form_.WriteLine(caption + " エラー：" + ex.Message);
                }
            }).Start();
            panel_.Controls.Add(button);
        }
    }
}
