/*
 * Completion notice; Enter and Escape both close it returning OK.
 */
using System.Windows.Forms;

namespace IJCADStartup
{
    public partial class Form2 : Form
    {
        public Form2()
        {
            InitializeComponent();
        }
    }
}
