/*
 * Shows the channel selection markup bound to a new ChannelSelect_CaliModel.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// ChannelSelect_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class ChannelSelect_Cali : UserControl
    {
        public ChannelSelect_Cali()
        {
            InitializeComponent();
            // Each instance of the view gets its own model, and none is shared between views.
            this.DataContext = new ChannelSelect_CaliModel();
        }
    }
}
