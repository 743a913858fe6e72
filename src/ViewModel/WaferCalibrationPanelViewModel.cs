/*
 * Switches the wafer calibration panel between its teaching sub-views and tracks whether the axes
 * are moving. It creates its three child view models as soon as it is built, subscribes itself to
 * the event aggregator right away, and reacts to two events. A WaferTeachOperationVisibillityEvent
 * picks which of eight visibility flags is true, and a MotionStatusEvent updates
 * MotionStatus.IsInStillness. Both handlers run on the dispatcher captured in the constructor, so
 * the bound flags change only on that thread.
 */
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.Event;
using MwFramework.Controls.UIControl;
using Stylet;
using System.Windows.Threading;
using MwFramework.Controls.UIControl.ViewModel;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Implements IHandle for both events, so the Stylet event aggregator calls these Handle
    /// methods once the constructor has subscribed the instance.
    /// </summary>
    public class WaferCalibrationPanelViewModel : BaseViewModel,
        IHandle<WaferTeachOperationVisibillityEvent>, IHandle<MotionStatusEvent>
    {
        /// <summary>
        /// Child view models are built as field initializers, so they exist before the constructor
        /// body runs; replacing one through its setter raises PropertyChanged so that bindings pick
        /// up the new instance.
        /// </summary>
        private CameraAxisViewModel _cameraAxisViewModelSevice = new CameraAxisViewModel();
        public CameraAxisViewModel CameraAxisViewModelSevice
        {
            get { return _cameraAxisViewModelSevice; }
            set
            {
                _cameraAxisViewModelSevice = value;
                RaisePropertyChanged("CameraAxisViewModelSevice");
            }
        }

        private WaferCalibrationTailViewModel _waferCalibrationTailViewModelSevice = new WaferCalibrationTailViewModel();
        public WaferCalibrationTailViewModel WaferCalibrationTailViewModelSevice
        {
            get { return _waferCalibrationTailViewModelSevice; }
            set
            {
                _waferCalibrationTailViewModelSevice = value;
                RaisePropertyChanged("WaferCalibrationTailViewModelSevice");
            }
        }

        private WaferTeachOperationViewModel _waferTeachOperationViewModelSevice = new WaferTeachOperationViewModel();
        public WaferTeachOperationViewModel WaferTeachOperationViewModelSevice
        {
            get { return _waferTeachOperationViewModelSevice; }
            set
            {
                _waferTeachOperationViewModelSevice = value;
                RaisePropertyChanged("WaferTeachOperationViewModelSevice");
            }
        }


        /// <summary>
        /// Starts false, and no handler in this class changes it; only a caller setting the
        /// property does.
        /// </summary>
        private bool _isCalibrationVisible = false;
        public bool IsCalibrationVisible
        {
            get
            {
                return _isCalibrationVisible;
            }
            set
            {
                _isCalibrationVisible = value;
                RaisePropertyChanged("IsCalibrationVisible");
            }
        }

        /// <summary>
        /// The only flag that starts true; like IsCalibrationVisible, it is left alone by the
        /// teach-operation handler.
        /// </summary>
        private bool _isRecipeVisible = true;
        public bool IsRecipeVisible
        {
            get
            {
                return _isRecipeVisible;
            }
            set
            {
                _isRecipeVisible = value;
                RaisePropertyChanged("IsRecipeVisible");
            }
        }

        /// <summary>
        /// First of the eight flags that the teach-operation handler drives: each case of that
        /// handler sets exactly one of them true and the other seven false. All eight start false,
        /// so no sub-view is shown until the first event arrives.
        /// </summary>
        private bool _isNewTeachVisible = false;
        public bool IsNewTeachVisible
        {
            get => _isNewTeachVisible;
            set
            {
                _isNewTeachVisible = value;
                RaisePropertyChanged("IsNewTeachVisible");
            }
        }
        private bool _isThicknessMeassureVisible = false;
        public bool IsThicknessMeassureVisible
        {
            get => _isThicknessMeassureVisible;
            set
            {
                _isThicknessMeassureVisible = value;
                RaisePropertyChanged("IsThicknessMeassureVisible");
            }
        }
        private bool _isWaferStepCaliVisible = false;
        public bool IsWaferStepCaliVisible
        {
            get => _isWaferStepCaliVisible;
            set
            {
                _isWaferStepCaliVisible = value;
                RaisePropertyChanged("IsWaferStepCaliVisible");
            }
        }
        private bool _isWaferEdgeCalibrationVisible = false;
        public bool IsWaferEdgeCalibrationVisible
        {
            get => _isWaferEdgeCalibrationVisible;
            set
            {
                _isWaferEdgeCalibrationVisible = value;
                RaisePropertyChanged("IsWaferEdgeCalibrationVisible");
            }
        }
        private bool _isLowAngleAdjustVisible = false;
        public bool IsLowAngleAdjustVisible
        {
            get => _isLowAngleAdjustVisible;
            set
            {
                _isLowAngleAdjustVisible = value;
                RaisePropertyChanged("IsLowAngleAdjustVisible");
            }
        }
        private bool _isHighAngleAdjustVisible = false;
        public bool IsHighAngleAdjustVisible
        {
            get => _isHighAngleAdjustVisible;
            set
            {
                _isHighAngleAdjustVisible = value;
                RaisePropertyChanged("IsHighAngleAdjustVisible");
            }
        }
        private bool _isStreetCaliVisible = false;
        public bool IsStreetCaliVisible
        {
            get => _isStreetCaliVisible;
            set
            {
                _isStreetCaliVisible = value;
                RaisePropertyChanged("IsStreetCaliVisible");
            }
        }

        private bool _isManualAdjustVisible = false;
        public bool IsManualAdjustVisible
        {
            get => _isManualAdjustVisible;
            set
            {
                _isManualAdjustVisible = value;
                RaisePropertyChanged("IsManualAdjustVisible");
            }
        }

        /// <summary>
        /// Shared status object whose IsInStillness the motion handler changes in place; the setter
        /// matters only when the whole object is swapped.
        /// </summary>
        private MotionStatus _motionStatus = new MotionStatus();
        public MotionStatus MotionStatus
        {
            get => _motionStatus;
            set
            {
                _motionStatus = value;
                RaisePropertyChanged("MotionStatus");
            }
        }

        /// <summary>
        /// Dispatcher of the constructing thread; both handlers marshal their work onto it with a
        /// blocking Invoke.
        /// </summary>
        private readonly Dispatcher _currentDispatcher = null;
        public WaferCalibrationPanelViewModel()
        {
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            // Because subscription happens in the constructor, the instance receives events from
            // creation on; unsubscribing first keeps a single subscription.
            var eventAggregator = IoC.Get<IEventAggregator>();
            eventAggregator.Unsubscribe(this);
            eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// Maps the requested operation type to the single sub-view that should be visible.
        /// </summary>
        public void Handle(WaferTeachOperationVisibillityEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                // There is no default case, so an operation type not listed here leaves every flag
                // as it was.
                switch (message.WaferTeachOperationType)
                {
                    // Each case assigns all eight flags, so the result does not depend on which
                    // sub-view was shown before. Each setter raises PropertyChanged at once, so
                    // when a case sets its true flag before the previous view's flag goes false,
                    // two flags are true for a moment. For example, StepCali after EdgePattren
                    // sets IsWaferStepCaliVisible true one step before
                    // IsWaferEdgeCalibrationVisible turns false.
                    case EWaferTeachOperationType.NewTeach:
                        IsNewTeachVisible = true;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = false;
                        break;
                    // Only IsWaferEdgeCalibrationVisible becomes true here.
                    case EWaferTeachOperationType.EdgePattren:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = true;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = false;
                        break;
                    case EWaferTeachOperationType.LowAngle:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = true;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = false;
                        break;
                    case EWaferTeachOperationType.HighAngle:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = true;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = false;
                        break;
                    case EWaferTeachOperationType.StreetCali:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = true;
                        IsManualAdjustVisible = false;
                        break;
                    // Types map one-to-one to flags even where the names differ: ThicknessMeassure
                    // to IsThicknessMeassureVisible, StepCali to IsWaferStepCaliVisible, and
                    // ManualAngle to IsManualAdjustVisible.
                    case EWaferTeachOperationType.ThicknessMeassure:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = true;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = false;
                        break;
                    case EWaferTeachOperationType.StepCali:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = true;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = false;
                        break;
                    case EWaferTeachOperationType.ManualAngle:
                        IsNewTeachVisible = false;
                        IsThicknessMeassureVisible = false;
                        IsWaferStepCaliVisible = false;
                        IsWaferEdgeCalibrationVisible = false;
                        IsLowAngleAdjustVisible = false;
                        IsHighAngleAdjustVisible = false;
                        IsStreetCaliVisible = false;
                        IsManualAdjustVisible = true;
                        break;
                }
            });
        }

        /// <summary>
        /// IsInStillness becomes the inverse of IsStart on the existing MotionStatus object, so a
        /// start event sets it false and an event with IsStart false sets it true.
        /// </summary>
        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                MotionStatus.IsInStillness = !message.IsStart;
            });
        }
    }
}
