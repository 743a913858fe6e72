/*
 * Code-behind for the edge calibration view; the constructor only loads the XAML layout and adds
 * no logic.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferEdgeCalibration_CaliView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferEdgeCalibration_CaliView : UserControl
    {
        public WaferEdgeCalibration_CaliView()
        {
            InitializeComponent();
        }
    }
}
