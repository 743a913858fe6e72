/*
 * Code-behind for the manual edge inspection view; the constructor only loads the XAML layout and
 * adds no logic.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferEdgeManualInspectView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferEdgeManualInspectView : UserControl
    {
        public WaferEdgeManualInspectView()
        {
            InitializeComponent();
        }
    }
}
