/*
 * Only loads the auto align test markup, so any data context is inherited or set by its host.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// Interaction logic for AutoAlignTestView.xaml
    /// </summary>
    public partial class AutoAlignTestView : UserControl
    {
        public AutoAlignTestView()
        {
            InitializeComponent();
        }
    }
}
