/*
 * Shows the high angle adjust markup bound to a new HighAngleAdjust_CaliModel.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// HighAngleAdjust_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class HighAngleAdjust_Cali : UserControl
    {
        public HighAngleAdjust_Cali()
        {
            InitializeComponent();
            // Each instance of the view gets its own model, and none is shared between views.
            this.DataContext = new HighAngleAdjust_CaliModel();
        }

    }
}
