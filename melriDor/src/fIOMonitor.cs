/*
 * Shows a MasterK's input and output states as two rows of '0' and '1' in a monospace label. A 200
 * ms timer rereads both states from the MasterK it was given and runs only until the form closes.
 * The form never opens or closes the PLC itself.
 */
namespace melriDor
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// MasterK의 입력 64개, 출력 64개 상태를 보여주는 모니터 창 ('1'이 ON)
    /// </summary>
    public class fIOMonitor : Form
    {
        protected MasterK _plc;
        protected Label lbState;
        protected Timer tmRefresh;

        public fIOMonitor(MasterK plc)
        {
            this._plc = plc;
            this.Text = plc.PortName;
            this.Size = new Size(640, 120);
            this.lbState = new Label();
            this.lbState.Dock = DockStyle.Fill;
            this.lbState.Font = new Font(FontFamily.GenericMonospace, 9);
            this.Controls.Add(this.lbState);

            // 창이 열려 있는 동안만 상태를 갱신
            this.tmRefresh = new Timer();
            this.tmRefresh.Interval = 200;
            this.tmRefresh.Tick += this.tmRefresh_Tick;
            this.FormClosed += (s, e) => this.tmRefresh.Dispose();
            this.tmRefresh.Start();
        }

        private void tmRefresh_Tick(object sender, EventArgs e)
        {
            // The monospace font and the two spaces after "IN" keep pin n in the same column in
            // both rows.
            this.lbState.Text = "IN  " + this._plc.GetInputState() + Environment.NewLine
                              + "OUT " + this._plc.GetOutputState();
        }
    }
}
