/*
 * Confirmation dialog; OK and Cancel close it with matching DialogResult.
 */
using System.Windows.Forms;

namespace IJCADStartup
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
