using System.Windows.Forms;

namespace evleVex
{
    /// <summary>
    /// Base of the program's forms; adds nothing to Form.
    /// </summary>
    public class BaseForm : Form
    {
    }
}
