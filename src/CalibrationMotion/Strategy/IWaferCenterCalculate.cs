/*
 * Declares a wafer-center calculation strategy: CaliWaferCenter takes a motion delegate, a CH1
 * angle, a camera and parameters and reports success; InspectTest takes a camera and model name.
 */
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core;
using MwFramework.ManagerService;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public interface IWaferCenterCalculate
    {
        bool CaliWaferCenter(DelegateBase motion, double angleCH1, MwCameraExtend useCamera, WaferCenterCalibrationParameter waferCenterInspectParameter);
        void InspectTest(MwCameraExtend useCamera, string modelName);
    }

}
