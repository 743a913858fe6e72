/*
 * Event message carrying a single angle adjustment value. The constructor stores it, and the
 * property gives read and write access.
 */
namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// [一次角度校准]: 目标角度被调整check复位向上反馈到步骤流程
    /// 角度调整
    /// </summary>
    public class HighAngleAdjust_AngleAdjustEvent
    {
        private double _angleAdjust;

        public double AngleAdjust { get => _angleAdjust; set => _angleAdjust = value; }

        public HighAngleAdjust_AngleAdjustEvent(double angleAdjust)
        {
            this._angleAdjust = angleAdjust;
        }
    }
}
