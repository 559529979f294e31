/*
 * A WPF user control whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace CYRIVO.DataGate.DataLink
{
    public partial class ExceptionDescription : UserControl
    {
        public ExceptionDescription()
        {
            InitializeComponent();
        }
    }
}
