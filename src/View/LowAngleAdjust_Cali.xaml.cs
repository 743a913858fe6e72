/*
 * Shows the low angle adjust markup bound to a new LowAngleAdjust_CaliModel.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// LowAngleAdjust_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class LowAngleAdjust_Cali : UserControl
    {
        public LowAngleAdjust_Cali()
        {
            InitializeComponent();
            // Each instance of the view gets its own model, and none is shared between views.
            this.DataContext = new LowAngleAdjust_CaliModel();
        }

    }
}
