/*
 * Shows the thickness measurement markup bound to a new ThicknessMeassure_CaliModel.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// ThicknessMeassure_Cali.xaml 的交互逻辑
    /// </summary>
    public partial class ThicknessMeassure : UserControl
    {
        public ThicknessMeassure()
        {
            InitializeComponent();
            // Each instance of the view gets its own model, and none is shared between views.
            this.DataContext = new ThicknessMeassure_CaliModel();
        }
    }
}
