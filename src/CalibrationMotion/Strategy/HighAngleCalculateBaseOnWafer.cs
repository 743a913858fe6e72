/*
 * The default high-magnification angle strategy, which uses the wafer centre as its base. Each
 * method delegates to CommonOperation with the camera id and a trailing true flag. The move takes
 * the wafer centre for the turn axis's current commanded position.
 */
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class HighAngleCalculateBaseOnWafer : IHighAngleCalculate
    {
        /// <summary>
        /// 移动到角度模板的中心
        /// </summary>
        public void MoveToBaseCenter(MwCameraExtend useCamera)
        {
            // The centre is returned in ruler coordinates, so it goes straight to the X and Y
            // moves.
            Point waferCenter = CommonOperation.Instance.GetWaferCenter_Ruler(useCamera.Id, GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), true);
            //移动至晶圆中心
            SafeMotorMotion.SafeAbsoluteMove_X(waferCenter.X);
            SafeMotorMotion.SafeAbsoluteMove_Y(waferCenter.Y);
            // Here the focus move comes after X and Y are positioned, while the low-centre
            // strategy focuses first.
            SafeMotorMotion.SafeMoveToCameraFocus(useCamera.Id,true);
        }

        /// <summary>
        /// 角度模板坐标系到空间坐标系
        /// </summary>
        public Point GetPointFromRulerToBase(MwCameraExtend useCamera, double desAngle, Point point_ruler)
        {
            // The desAngle value is passed through, unlike the low-centre strategy, which takes
            // its angle from the turn axis.
            return CommonOperation.Instance.GetPointFromRulerToWafer(useCamera.Id, desAngle, point_ruler,true);
        }

        /// <summary>
        /// 转塔用空间坐标系到角度模板坐标系
        /// </summary>
        public Point GetPointFromBaseToRuler(MwCameraExtend useCamera, double desAngle, Point point_in_base)
        {
            return CommonOperation.Instance.GetPointFromWaferToRuler(useCamera.Id, desAngle, point_in_base,true);
        }

    }
}
