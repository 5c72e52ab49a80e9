/*
 * A single shared, modeless tip window. MessageBoxShow picks the title and text colour by TipType
 * and shows the form without blocking. When the user closes it, it is hidden, so the same instance
 * is reused for the next tip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviNo
{
    /// <summary>
    /// 提示框：显示后不阻塞调用者，任意线程均可调用
    /// </summary>
    public class UI_MessageBox : Form
    {
        public static readonly UI_MessageBox Instance = new UI_MessageBox();
        private readonly Label m_label = new Label();

        private UI_MessageBox()
        {
            m_label.Dock = DockStyle.Fill;
            m_label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(m_label);
            ClientSize = new Size(300, 120);
            StartPosition = FormStartPosition.CenterScreen;
        }

        public void MessageBoxShow(string msg, TipType type)
        {
            // InvokeRequired is false until the window handle exists, so the first call creates
            // the form on the calling thread. Later calls from other threads are posted to that
            // thread with BeginInvoke and return at once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, TipType>(MessageBoxShow), msg, type);
                return;
            }
            // Any type other than Failure gets the warning title and orange text.
            Text = type == TipType.Failure ? "失败" : "警告";
            m_label.ForeColor = type == TipType.Failure ? Color.Red : Color.DarkOrange;
            m_label.Text = msg;
            Show();
        }

        /// <summary>
        /// 用户关闭时只隐藏，下次提示仍可显示
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            // Other close reasons, such as application exit, still close the form.
            base.OnFormClosing(e);
        }
    }
}
