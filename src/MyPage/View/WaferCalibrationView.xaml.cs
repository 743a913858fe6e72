/*
 * Code-behind for the wafer calibration user control, marked [Singleton]. Its constructor only
 * loads the XAML-defined content.
 */
using ZallavoFramework.Core.Attributes;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.MyPage.View
{
    /// <summary>
    /// WaferCalibrationView.xaml 的交互逻辑
    /// </summary>
    [Singleton]
    public partial class WaferCalibrationView : UserControl
    {
        public WaferCalibrationView()
        {
            InitializeComponent();
        }
    }
}
