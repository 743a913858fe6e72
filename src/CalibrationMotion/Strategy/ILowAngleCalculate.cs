/*
 * Declares a low-angle calculation strategy: GetLowAngle reports success as a bool and passes back
 * an angle and an image identification result.
 */
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.DefaultConfig.Vision;
namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public interface ILowAngleCalculate
    {
        bool GetLowAngle(MwCameraExtend useCamera, LowAngleCalibrationParameter lowAngleCalibrationSetting, bool isNeedAdjust, out double angle, out ImageIdentificationResult result);
    }

}
