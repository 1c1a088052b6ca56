/*
 * Routes Console output into a WinForms TextBox: the constructor installs the instance as
 * Console.Out, and while UpdateOn is true each write is appended to TextBox, posted to the UI
 * thread when called from another thread.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Calmefen.Common
{
    public class ConsoleLinker : System.IO.TextWriter
    {
        /// <summary>
        /// Starts false, so nothing appears until it is set, and text written while it is off is
        /// dropped, not kept.
        /// </summary>
        private bool m_UpdateOn;
        private TextBox m_TextBox;
        private bool m_FollowOn = true;
        private int m_MaxLength = 10000;

        public ConsoleLinker()
        {
            Console.SetOut(this);
        }

        public bool UpdateOn
        {
            get { return m_UpdateOn; }
            set { m_UpdateOn = value; }
        }

        public bool FollowOn
        {
            get { return m_FollowOn; }
            set { m_FollowOn = value; }
        }

        public int MaxLength
        {
            get { return m_MaxLength; }
            set { m_MaxLength = value; }
        }

        public override void Write(string message)
        {
            if (!m_UpdateOn)
                return;

            if (m_TextBox != null && m_TextBox.InvokeRequired)
            {
                // BeginInvoke returns at once, so worker threads writing to the console are not
                // blocked by the UI thread.
                m_TextBox.BeginInvoke(new WriteHandler(Write),
                    new object[] { message });
                return;
            }

            try
            {
                if (m_TextBox == null)
                    return;

                // The box is cleared before a write that would push it past MaxLength characters;
                // with 10000, 9990 characters shown and 20 new, it afterwards holds only the 20
                // new ones.
                if (m_TextBox.Text.Length + message.Length > m_MaxLength)
                {
                    m_TextBox.Clear();
                }

                if (this.m_FollowOn)
                {
                    m_TextBox.AppendText(message);
                }
                else
                {
                    m_TextBox.Visible = false;
                    m_TextBox.AppendText(message);
                    m_TextBox.Visible = true;
                }
            }
            catch (Exception)
            {
            }
        }

        // Single characters, such as the newline that WriteLine writes, take the same way as text.
        public override void Write(char value)
        {
            Write(value.ToString());
        }

        public override Encoding Encoding
        {
            get { return Encoding.Unicode; }
        }

        /// <summary>
        /// While null, writes are discarded.
        /// </summary>
        public TextBox TextBox
        {
            get { return m_TextBox; }
            set { m_TextBox = value; }
        }

        private delegate void WriteHandler(string message);
    }   
}
