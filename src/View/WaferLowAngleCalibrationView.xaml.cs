/*
 * Code-behind for the low-angle calibration view; the constructor only loads the XAML layout and
 * adds no logic.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferLowAngleCalibrationView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferLowAngleCalibrationView : UserControl
    {
        public WaferLowAngleCalibrationView()
        {
            InitializeComponent();
        }
    }
}
