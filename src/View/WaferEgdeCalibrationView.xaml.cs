/*
 * Code-behind for the edge calibration view; the constructor only loads the XAML layout, nothing
 * more.
 */
using System.Windows.Controls;
namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferEgdeCalibrationView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferEgdeCalibrationView : UserControl
    {
        public WaferEgdeCalibrationView()
        {
            InitializeComponent();
        }
    }
}
