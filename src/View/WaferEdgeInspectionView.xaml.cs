/*
 * Sets up the edge inspection view, which has two inner parts. The automatic part gets a new
 * WaferEdgeCalibration_CaliViewModel and the manual part a new WaferEdgeManualInspectViewModel, so
 * each view instance holds its own state.
 */
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferEdgeInspectionView.xaml 的交互逻辑
    /// </summary>
    public partial class WaferEdgeInspectionView : UserControl
    {
        public WaferEdgeInspectionView()
        {
            InitializeComponent();
            this.waferEdgeAutoInspect.DataContext = new WaferEdgeCalibration_CaliViewModel();
            this.waferEdgeManualInspect.DataContext = new WaferEdgeManualInspectViewModel();
        }
    }
}
