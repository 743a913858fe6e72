/*
 * Event message carrying the final computed calibration angle as a single value. The constructor
 * sets it, and a read-write property exposes it.
 */
namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// [一次角度校准]: 最终角度校准计算结果
    /// 最终角度校准计算结果
    /// </summary>
    public class HighAngleAdjust_FinalAngleEvent
    {
        private double _finalAngle;

        public double FinalAngle { get => _finalAngle; set => _finalAngle = value; }

        public HighAngleAdjust_FinalAngleEvent(double finalAngle)
        {
            this._finalAngle = finalAngle;
        }
    }
}
