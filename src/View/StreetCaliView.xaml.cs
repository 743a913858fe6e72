/*
 * Gives each of three child views, the street calibration, its wide variant and the multi-size
 * calibration tab, its own new view model after the markup loads.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// StreetCaliView.xaml 的交互逻辑
    /// </summary>
    public partial class StreetCaliView : UserControl
    {
        public StreetCaliView()
        {
            InitializeComponent();
            streetCali_Cali.DataContext = new StreetCali_CaliModel();
            streetCali_Cali_Wide.DataContext = new StreetCali_Cali_WideModel();
            tabMutiSizeCalibrationView.DataContext = new MutiSizeCalibrationViewModel();
        }
    }
}
