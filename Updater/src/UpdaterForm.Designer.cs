using System.Windows.Forms;

namespace Updater
{
    partial class UpdaterForm
    {
        private ProgressBar progressBar1;
        private Label label1;
    }
}
