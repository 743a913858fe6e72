/*
 * Loads the step offset calibration layout and sets a new WaferStepOffetCali_CaliModel as its data
 * context, so each instance of the view keeps its own state.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferStepOffetCali_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class WaferStepOffetCali_Cali : UserControl
    {
        public WaferStepOffetCali_Cali()
        {
            InitializeComponent();
            this.DataContext = new WaferStepOffetCali_CaliModel();
        }
    }
}
