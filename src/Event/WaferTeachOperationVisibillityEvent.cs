/*
 * Carries one wafer-teach operation type for a visibility message. The constructor stores it
 * unchecked, so any enum value passes through, including an undefined number cast to the enum.
 */
namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    public class WaferTeachOperationVisibillityEvent
    {
        private EWaferTeachOperationType _waferTeachOperationType;
        public EWaferTeachOperationType WaferTeachOperationType
        {
            get { return _waferTeachOperationType; }
            set { _waferTeachOperationType = value; }
        }

        public WaferTeachOperationVisibillityEvent(EWaferTeachOperationType waferTeachOperationType)
        {
            _waferTeachOperationType = waferTeachOperationType;
        }
    }
}
