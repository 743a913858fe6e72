using System.Windows;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using MwFramework.Controls.UIControl;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    /// <summary>
    /// Converts between pattern coordinates and a frame based on the wafer centre, rotated by a
    /// compensation angle.
    /// </summary>
    public interface IHighAngleCalculate
    {
        /// <summary>
        /// 标记点移动到以晶圆中心为原点的绕原点旋转后晶圆中心对应的位置（角度变化为CheckAngle）
        /// 是基于机械坐标系的点(里面有除rate操作 对机械坐标系Y值反向取反)
        /// </summary>
        void MoveToBaseCenter(MwCameraExtend useCamera);

        /// <summary>
        /// 获取从standardPattern基于positionName 定位点 根据角度校准偏移出来的绕基准点旋转一定角度后的标记点
        /// </summary>
        /// <param name="useCamera">使用的相机</param>
        /// <param name="desAngle">角度 其中角度定义为 相机与晶圆之间逆时针的角度（当带入应用时 为补偿角度）</param>
        /// <param name="point_ruler">在模板中的坐标</param>
        Point GetPointFromRulerToBase(MwCameraExtend useCamera, double desAngle, Point point_ruler);

        /// <summary>
        /// 获取从standardPattern基于positionName 定位点 偏移出来的绕基准点旋转一定角度后的点的模板图像中的坐标
        /// </summary>
        /// <param name="useCamera">使用的相机</param>
        /// <param name="desAngle">角度 其中角度定义为 相机与晶圆之间逆时针的角度（当带入应用时 为补偿角度）</param>
        /// <param name="point_in_base">在基于基准点坐标系的点</param>
        Point GetPointFromBaseToRuler(MwCameraExtend useCamera, double desAngle, Point point_in_base);
    }
}
