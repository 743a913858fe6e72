/*
 * Loads the step calibration layout and sets a new WaferStepCali_CaliModel as its data context, so
 * each instance of the view has separate state.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferStepCali_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class WaferStepCali_Cali : UserControl
    {
        public WaferStepCali_Cali()
        {
            InitializeComponent();
            this.DataContext = new WaferStepCali_CaliModel();
        }
    }
}
