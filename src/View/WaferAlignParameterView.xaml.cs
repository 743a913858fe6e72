/*
 * Only loads the wafer align parameter markup and sets no data context of its own.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferAlignParameterView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferAlignParameterView : UserControl
    {
        public WaferAlignParameterView()
        {
            InitializeComponent();
        }
    }
}
