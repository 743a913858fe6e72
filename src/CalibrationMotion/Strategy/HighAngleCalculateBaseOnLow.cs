/*
 * Uses the low-magnification centre as the base origin for the high-magnification angle. That
 * centre is looked up for the turn axis's current commanded position. Points are converted between
 * ruler and real coordinates through Algorithm and shifted by the centre. No method here reads
 * desAngle, so the angle comes from the turn axis position at the time of each call.
 */
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class HighAngleCalculateBaseOnLow : IHighAngleCalculate
    {
        /// <summary>
        /// 移动到角度模板的中心
        /// </summary>
        public void MoveToBaseCenter(MwCameraExtend useCamera)
        {
            // The centre is read in ruler coordinates before the focus move, so it matches the
            // turn position at entry.
            Point lowCenter = CommonOperation.Instance.GetLowCenter_Ruler(useCamera.Id, GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition());
            SafeMotorMotion.SafeMoveToCameraFocus(useCamera.Id,true);
            //移动至道中心
            SafeMotorMotion.SafeAbsoluteMove_X(lowCenter.X);
            SafeMotorMotion.SafeAbsoluteMove_Y(lowCenter.Y);
        }

        /// <summary>
        /// 角度模板坐标系到空间坐标系
        /// </summary>
        public Point GetPointFromRulerToBase(MwCameraExtend useCamera, double desAngle, Point point_ruler)
        {
            // The real centre is fetched again on every call, so a turn axis move between calls
            // changes the result.
            Point center_real = CommonOperation.Instance.GetLowCenter_Real(GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition());
            Point point_real_in_base = Algorithm.Instance.GetRealByCamera(useCamera.Id, point_ruler);
            // The result is the real point minus the centre: real (105, 52) with centre (100, 50)
            // gives (5, 2).
            return new Point(point_real_in_base.X - center_real.X, point_real_in_base.Y - center_real.Y);
        }
        /// <summary>
        /// 转塔用空间坐标系到角度模板坐标系
        /// </summary>
        public Point GetPointFromBaseToRuler(MwCameraExtend useCamera, double desAngle, Point point_in_base)
        {
            Point center_real = CommonOperation.Instance.GetLowCenter_Real(GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition());
            // Adds the centre back, reversing the subtraction above, before the real point is
            // converted to ruler coordinates.
            Point point_real = new Point(point_in_base.X + center_real.X, point_in_base.Y + center_real.Y);
            return Algorithm.Instance.GetRulerInCamera(useCamera.Id, point_real);
        }
    }
}
