using System.Collections.Generic;
using System.Windows.Forms;

namespace MasterpieceSaver
{
    /// <summary>
    /// Runs one SaverForm per screen on one message loop. Closing any one closes the others and
    /// ends the loop.
    /// </summary>
    internal class MultiFormContext : ApplicationContext
    {
        private readonly List<Form> _forms;
        private bool _closing;

        public MultiFormContext(List<Form> forms)
        {
            _forms = forms;
            foreach (Form f in _forms)
            {
                f.FormClosed += OnFormClosed;
                f.Show();
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the others raises this handler again for each of them.
            if (_closing) return;
            _closing = true;
            foreach (Form f in _forms)
            {
                if (f != sender && !f.IsDisposed) f.Close();
            }
            ExitThread();
        }
    }
}
