/*
 * Code-behind for the teach operation view; the constructor only loads the XAML layout, nothing
 * more.
 */
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferTeachOperationView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferTeachOperationView : UserControl
    {
        public WaferTeachOperationView()
        {
            InitializeComponent();
        }
    }
}
