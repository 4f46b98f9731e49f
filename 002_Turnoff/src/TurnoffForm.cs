/*
 * Shows a countdown and then powers the machine off. The constructor turns args[0] minutes into
 * seconds. Shown powers off at once for zero or fewer minutes; otherwise it starts the one-second
 * timer. Each tick takes one second off and redraws the label until the count reaches zero.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;

namespace Turnoff
{
    /// <summary>
    /// The warning shown to the signed-in user: counts down the minutes given in args[0] every
    /// second, then powers the machine off.
    /// </summary>
    public partial class TurnoffForm : Form
    {
        int secondsLeft;

        public TurnoffForm(string[] args)
        {
            InitializeComponent();
            secondsLeft = Convert.ToInt32(args[0], CultureInfo.CurrentCulture) * 60;
            ShowTimeLeft();
        }

        void ShowTimeLeft()
        {
            // For example, 125 seconds shows as 2:05.
            timeLeftLabel.Text = string.Format(CultureInfo.CurrentCulture, "{0}:{1:00}", secondsLeft / 60, secondsLeft % 60);
        }

        void TurnoffForm_Shown(object sender, EventArgs e)
        {
            if (secondsLeft <= 0)
            {
                PowerOff();
            }
            else
            {
                countdownTimer.Start();
            }
        }

        void countdownTimer_Tick(object sender, EventArgs e)
        {
            secondsLeft--;
            ShowTimeLeft();
            if (secondsLeft <= 0)
            {
                PowerOff();
            }
        }

        void PowerOff()
        {
            // The timer stops first, so no later tick reaches PowerOff again while shutdown runs.
            countdownTimer.Stop();
            Program.WriteLog(DateTime.Now + " - TurnoffForm: Countdown reached zero so executing.");
            Process.Start("shutdown", "/p /f");
            Close();
        }
    }
}
