/*
 * Code-behind for the wafer information view; the constructor only loads the XAML layout and adds
 * no logic.
 */
using System.Windows.Controls;
using Zallavo.SemiFramework.DefaultConfig.Config;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferInfoView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferInfoView : UserControl
    {
        public WaferInfoView()
        {
            InitializeComponent();
        }
    }
}
