/*
 * A single shared, read-only text pane that appends timestamped, coloured lines. Calls from
 * another thread are posted with BeginInvoke, so they return before the line appears.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviNo
{
    /// <summary>
    /// 输出窗口：宿主程序停靠的输出面板，任意线程均可调用
    /// </summary>
    public class UI_Out : UserControl
    {
        public static readonly UI_Out M_instance = new UI_Out();
        private readonly RichTextBox m_richTextBox = new RichTextBox();

        private UI_Out()
        {
            m_richTextBox.ReadOnly = true;
            m_richTextBox.Dock = DockStyle.Fill;
            Controls.Add(m_richTextBox);
        }

        /// <summary>
        /// 以指定颜色追加一行带时间的信息
        /// </summary>
        public void Output(string msg, Color color)
        {
            // Before the handle exists, InvokeRequired is false, and the append runs on the
            // calling thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, Color>(Output), msg, color);
                return;
            }
            // Putting the caret at the end before setting SelectionColor makes the colour apply
            // only to the appended text.
            m_richTextBox.SelectionStart = m_richTextBox.TextLength;
            m_richTextBox.SelectionColor = color;
            m_richTextBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + msg + Environment.NewLine);
        }

        public void OutputMsg(string msg, Color color)
        {
            Output(msg, color);
        }
    }
}
