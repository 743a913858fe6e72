/*
 * Hosts a wafer mode control inside the camera axis control, creating a new WaferModeControl for
 * each view once the markup has loaded.
 */
using MwFramework.Controls;
using MwFramework.Controls.UIControl;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// CameraAxisView.xaml 的交互逻辑
    /// </summary>
    public partial class CameraAxisView : UserControl
    {
        public CameraAxisView()
        {
            InitializeComponent();
            // This must come after InitializeComponent, because cameraAxisControl is created by
            // the markup.
            var waferModeControl = new SemiconductorGeneralControl.View.WaferModeControl();
            cameraAxisControl.ElementHost = waferModeControl;
        }
    }   
}
