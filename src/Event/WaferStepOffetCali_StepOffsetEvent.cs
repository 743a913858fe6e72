/*
 * Holds one step offset value; the constructor stores it as given, and the setter can replace it
 * later.
 */
namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferStepOffetCali_StepOffsetEvent
    {
        private double _stepOffset;
        public double StepOffset
        {
            get { return _stepOffset; }
            set { _stepOffset = value; }
        }

        public WaferStepOffetCali_StepOffsetEvent(double stepOffset)
        {
            _stepOffset = stepOffset;
        }
    }
}
