/*
 * Only loads the wide street calibration markup, so its data context must come from outside.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// StreetCali_Cali_Wide.xaml 的交互逻辑
    /// </summary>
    public partial class StreetCali_Cali_Wide : UserControl
    {
        public StreetCali_Cali_Wide()
        {
            InitializeComponent();
        }

    }
}
