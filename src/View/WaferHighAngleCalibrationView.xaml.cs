/*
 * Code-behind for the high-angle calibration view; the constructor only loads the XAML layout and
 * adds no logic.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferHighAngleCalibrationView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferHighAngleCalibrationView : UserControl
    {
        public WaferHighAngleCalibrationView()
        {
            InitializeComponent();
        }
    }
}
