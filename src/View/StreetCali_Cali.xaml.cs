/*
 * Only loads the street calibration markup, so its data context must come from outside.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// StreetCali_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class StreetCali_Cali : UserControl
    {
        public StreetCali_Cali()
        {
            InitializeComponent();
        }
    }
}
