/*
 * Lets a view move a camera stage and draw reference-line labels on the live image, through bound
 * properties and event-aggregator messages. Clicks on the image, wafer-map picks, autofocus
 * requests and camera switches each become work on a background task, while property changes and
 * overlay edits go back to the dispatcher captured in the constructor. Camera switches pass
 * through a static queue drained by one worker task, and every stage action takes the static stage
 * lock, so only one runs at a time. The static IsEventTrigger flag drops new wafer-map and
 * autofocus requests while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using ZallaVoGeneralLog.Extension;

using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Event;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;

using ZallavoControl.Controls;

using MwFramework.Controls.UIControl;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;

using Stylet;

using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Handles four message types from the event aggregator, and each instance subscribes in its
    /// constructor; the static locks, queue and flag below are shared by all instances.
    /// </summary>
    public class CameraAxisViewModel : Screen, IHandle<CameraIndexChangedEvent>, IHandle<CameraSelectedChangedEvent>, IHandle<WaferModeTriggerEvent>, IHandle<WaferModeAutoFocusEvent>
    {
        /// <summary>
        /// Replaced in the constructor by the global device set; the new instance here only keeps
        /// the property non-null until then.
        /// </summary>
        private CameraAxisDevices _cameraAxisDevices = new CameraAxisDevices();

        /// <summary>
        /// Dispatcher of the thread that built the view model; every UI-bound change made from a
        /// worker task goes through its Invoke, which blocks the worker until the UI thread has run
        /// the action.
        /// </summary>
        private Dispatcher _currentDispatcher;

        

        public CameraAxisDevices CameraAxisDevices
        {
            get => _cameraAxisDevices;
            set
            {
                _cameraAxisDevices = value;
                this.OnPropertyChanged(nameof(CameraAxisDevices));
            }
        }

        /// <summary>
        /// Pixel coordinates of the clicked image point, read by MovePosAction only when its task
        /// runs, so they must be set before that call.
        /// </summary>
        public double XPixelPos
        {
            get => _xPixelPos;
            set
            {
                _xPixelPos = value;
                this.OnPropertyChanged(nameof(XPixelPos));
            }
        }

        public double YPixelPos
        {
            get => _yPixelPos;
            set
            {
                _yPixelPos = value;
                this.OnPropertyChanged(nameof(YPixelPos));
            }
        }


        private double _xPixelPos = 0;
        private double _yPixelPos = 0;

        private double _cameraXIndex = 0;
        private double _cameraYIndex = 0;

        /// <summary>
        /// Reference-line widths in pixels, computed by the CameraIndexChangedEvent handler from
        /// the widths carried in the message.
        /// </summary>
        public double CameraXIndex
        {
            get { return _cameraXIndex; }
            set { _cameraXIndex = value; this.OnPropertyChanged(nameof(CameraXIndex)); }
        }

        public double CameraYIndex
        {
            get { return _cameraYIndex; }
            set { _cameraYIndex = value; this.OnPropertyChanged(nameof(CameraYIndex)); }
        }

        /// <summary>
        /// Converters handed to the view; the constructor binds them to ConvertFunX and
        /// ConvertFunY.
        /// </summary>
        public GetConvertValue ConvertFunXDelegate
        {
            get
            {
                return _convertFunXDelegate;
            }
            set
            {
                _convertFunXDelegate = value;
                this.OnPropertyChanged(nameof(ConvertFunXDelegate));
            }
        }

        public GetConvertValue ConvertFunYDelegate
        {
            get
            {
                return _convertFunYDelegate;
            }
            set
            {
                _convertFunYDelegate = value;
                this.OnPropertyChanged(nameof(ConvertFunYDelegate));
            }
        }

        private GetConvertValue _convertFunXDelegate;
        private GetConvertValue _convertFunYDelegate;

        public ObservableCollection<PrimShape> Regions
        {
            get => _regions;
            set
            {
                _regions = value;
                this.OnPropertyChanged(nameof(Regions));
            }
        }

        private ObservableCollection<PrimShape> _regions;

        /// <summary>
        /// Autofocus task fetched once from the task manager; the autofocus handler sets its flag,
        /// starts it and polls its IsDone.
        /// </summary>
        private AutoFocusMotion _autoFocusMotion;

        /// <summary>
        /// Guards every Enqueue and Dequeue on the shared queue.
        /// </summary>
        private static readonly object _cameraChangedQueueLock = new object();
        /// <summary>
        /// This queue is static, so every instance shares it and the single worker that drains it.
        /// Access goes through _cameraChangedQueueLock.
        /// </summary>
        private static Queue<CameraSelectedChangedEvent> _cameraChangedQueue = null;


        /// <summary>
        /// Held only while the click-move task is being scheduled; the move itself runs under
        /// _stageLock.
        /// </summary>
        private static readonly object _movePosLock = new object();
        public CameraAxisViewModel()
        {
            // Captured here, so the instance must be built on the UI thread for the later Invoke
            // calls to reach it.
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            // Shares the global device set, so selection and overlay changes made here are seen
            // wherever GlobalDevice.CameraAxisDevices is used.
            CameraAxisDevices = GlobalDevice.CameraAxisDevices;
            if (CameraAxisDevices != null)
            {
                if (CameraAxisDevices.HardwareDeviceList.Count > 0)
                {
                    // Selects the first device when any exist; an empty list leaves the selection
                    // as it was.
                    CameraAxisDevices.SelectedIndex = 0;
                }
            }

            _autoFocusMotion = (AutoFocusMotion)TaskManager.Instance.GetIntance(typeof(AutoFocusMotion));

            ConvertFunXDelegate = new GetConvertValue(ConvertFunX);
            ConvertFunYDelegate = new GetConvertValue(ConvertFunY);


            var eventAggregator = IoC.Get<IEventAggregator>();
            // Unsubscribing before Subscribe leaves a single registration for this instance.
            eventAggregator.Unsubscribe(this);
            eventAggregator.Subscribe(this);



            // Only the first instance creates the queue and its worker, and later instances reuse
            // both. The worker lambda calls CameraChangedAction on that first instance, so its
            // dispatcher and devices serve every queued switch.
            if (_cameraChangedQueue == null)
            {
                _cameraChangedQueue = new Queue<CameraSelectedChangedEvent>(100);
                // Polling loop with no exit. It sleeps 50 ms while the queue is empty and 20 ms
                // after each switch, so queued switches run one after another, each after the
                // previous move has finished.
                Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        try
                        {
                            if (_cameraChangedQueue.Count > 0)
                            {
                                CameraSelectedChangedEvent item = new CameraSelectedChangedEvent("","");
                                lock (_cameraChangedQueueLock)
                                {
                                    item = _cameraChangedQueue.Dequeue();
                                }
                                CameraChangedAction(item);
                                Thread.Sleep(20);
                            }
                            else
                            {
                                Thread.Sleep(50);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from a switch is logged and shown, and the loop goes on
                            // with the next item.
                            LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                            MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                        }

                    }
                });
            }

        }

        #region 点击移动事件

        /// <summary>
        /// Moves the stage so the clicked pixel (XPixelPos, YPixelPos) comes under the selected
        /// camera. It returns once the task is scheduled: the outer catch sees only scheduling
        /// failures, while motion errors are caught inside the task and shown as a notice.
        /// </summary>
        public void MovePosAction()
        {
            try
            {
                lock (_movePosLock)
                {
                    // The move runs on a worker task. Holding _movePosLock only covers scheduling the
                    // task; the motion itself holds _stageLock, the stage lock that camera switches
                    // and wafer-map moves take, so it never runs alongside them.
                    Task.Factory.StartNew(() =>
                    {
                        lock (_stageLock)
                        {
                            try
                            {
                                // These positions are what the conversion takes as the current
                                // stage point for the pixel offset.
                                Point cameraCurPos = new Point(CameraAxisDevices.AxisX.GetCmdPosition(),
                                   CameraAxisDevices.AxisY.GetCmdPosition());

                                Point sourcePoint = new Point(XPixelPos, YPixelPos);

                                Point targetPoint = Algorithm.Instance.MoveToPixelPoint(CameraAxisDevices.SelectedHardwareDevice.Camera.Id, cameraCurPos, sourcePoint);

                                // X is commanded before Y and both are awaited afterwards, so
                                // _stageLock stays held until the stage stops.
                                SafeMotorMotion.SafeAbsoluteMove_X(targetPoint.X);
                                SafeMotorMotion.SafeAbsoluteMove_Y(targetPoint.Y);

                                CameraAxisDevices.AxisX.WaitPosition();
                                CameraAxisDevices.AxisY.WaitPosition();
                            }
                            catch (Exception ex)
                            {
                                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                                MessageBox.Show(ex.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        #endregion

        #region X Y 轴参考线像素和UM转换

        /// <summary>
        /// Turns a length into pixels for the X reference line by dividing by the absolute X
        /// resolution of the selected camera, so a negative resolution still gives a positive
        /// result: interval 0.5 with resolution -0.002 gives 250. Any failure, such as no selected
        /// device, shows a message and returns 0.
        /// </summary>
        public double ConvertFunX(double interval)
        {
            try
            {
                string cameraId = CameraAxisDevices.SelectedHardwareDevice.Camera.Id;
                double resolutionX, resolutionY;
                VisionProcess.Instance.GetCameraResolution(cameraId, out resolutionX, out resolutionY);
                return interval / Math.Abs(resolutionX);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Same as ConvertFunX with the Y resolution; a zero resolution is not caught, since double
        /// division by zero does not throw.
        /// </summary>
        public double ConvertFunY(double interval)
        {
            try
            {
                string cameraId = CameraAxisDevices.SelectedHardwareDevice.Camera.Id;
                double resolutionX, resolutionY;
                VisionProcess.Instance.GetCameraResolution(cameraId, out resolutionX, out resolutionY);
                return interval /Math.Abs(resolutionY);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return 0;
            }
        }

        #endregion

        #region 设置参考线宽度

        /// <summary>
        /// Runs wholly on the UI thread through Invoke and does nothing when no device or camera is
        /// selected. Widths from the message are divided by the absolute resolutions, so 0.5 with
        /// resolution 0.005 becomes 100 pixels in CameraXIndex.
        /// </summary>
        public void Handle(CameraIndexChangedEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                if(CameraAxisDevices.SelectedHardwareDevice==null || CameraAxisDevices.SelectedHardwareDevice.Camera==null)
                {

                }
                else
                {
                    string cameraId = CameraAxisDevices.SelectedHardwareDevice.Camera.Id;
                    double resolutionX, resolutionY;
                    VisionProcess.Instance.GetCameraResolution(cameraId, out resolutionX, out resolutionY);
                    double dDiffX = message.CameraXIndex / Math.Abs(resolutionX);
                    double dDiffY = message.CameraYIndex / Math.Abs(resolutionY);

                    CameraXIndex = dDiffX;
                    CameraYIndex = dDiffY;


                    // Clears the shared overlay list before adding the label, so the label
                    // replaces any earlier shapes; when both widths are zero the list is left
                    // empty.
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    // X Y都有值
                    if (dDiffX != 0 && dDiffY != 0)
                    {
                        // The label quotes the widths from the message, not the pixel values
                        // stored above.
                        GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                        {
                            X = 10,
                            Y = 50,
                            Text = $"X基准线宽度(mm): {message.CameraXIndex}, Y基准线宽度(mm)： {message.CameraYIndex}"
                        });
                    }
                    //X有值 Y 无值
                    else if (dDiffX != 0 && dDiffY == 0)
                    {
                        GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                        {
                            X = 10,
                            Y = 50,
                            Text = $"X基准线宽度(mm): {message.CameraXIndex}"
                        });
                    }
                    //X无值 Y有值
                    else if (dDiffX == 0 && dDiffY != 0)
                    {
                        GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                        {
                            X = 10,
                            Y = 50,
                            Text = $"Y基准线宽度(mm): {message.CameraYIndex}"
                        });
                    }
                }
            }));
            

        }

        #endregion

        #region 相机切换改变位置

        /// <summary>
        /// 视图控制工位
        /// </summary>
        public Visibility ControlVisibility
        {
            get => _controlVisibility;
            set
            {
                _controlVisibility = value;
                this.OnPropertyChanged(nameof(ControlVisibility));
            }
        }

        /// <summary>
        /// Starts visible; the camera-switch, wafer-map and autofocus handlers ignore their events
        /// while it is anything else.
        /// </summary>
        private Visibility _controlVisibility = Visibility.Visible;

        /// <summary>
        /// Static, so shared by all instances. A wafer-map or autofocus request sets it and clears
        /// it in its finally; while it is set, new requests of those kinds are dropped, not queued.
        /// </summary>
        public static bool IsEventTrigger = false;


        /// <summary>
        /// Filters selection events under _cameraSelectedLock, so one caller at a time reads and
        /// writes the shared current id. A repeat of the current camera is dropped, an empty
        /// current id is only replaced, and when CameraChangedMove is false it is set true and the
        /// switch is recorded without a move, so only the next switch moves.
        /// </summary>
        public void Handle(CameraSelectedChangedEvent message)
        {
            if (ControlVisibility != Visibility.Visible)
                return;
            lock (_cameraSelectedLock)
            {
                if (CuttingDataManager.CurrentSelectedCameraId == message.NewSelectedCameraId)
                {
                    return;
                }
                if (CuttingDataManager.CurrentSelectedCameraId == "")
                {
                    CuttingDataManager.CurrentSelectedCameraId = message.NewSelectedCameraId;
                    return;
                }

                // The id is recorded before the move check, so a switch that does not move still
                // changes the current camera.
                CuttingDataManager.CurrentSelectedCameraId = message.NewSelectedCameraId;

                if (!CuttingDataManager.CameraChangedMove)
                {
                    CuttingDataManager.CameraChangedMove = true;
                    return;
                }

                if (message.OldSelectedCameraId == message.NewSelectedCameraId)
                {
                    return;
                }

                // _cameraChangedQueueLock is the same lock the worker takes to dequeue, so enqueue and dequeue
                // never overlap.
                lock (_cameraChangedQueueLock)
                {
                    try
                    {
                        if (_cameraChangedQueue != null)
                        {
                            _cameraChangedQueue.Enqueue(message);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                        MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                    }

                }
                
            }
        }

        /// <summary>
        /// _cameraSelectedLock orders selection events, _stageLock serialises every stage action in
        /// this class, and _autoFocusLock is held only while the autofocus task is being scheduled.
        /// </summary>
        public static readonly object _cameraSelectedLock = new object();
        public static readonly object _stageLock = new object();
        public static readonly object _autoFocusLock = new object();

        /// <summary>
        /// Moves the stage so the point seen by the old camera comes under the new one, then brings
        /// Z to the new camera's focus. It runs on the queue worker; the switch is skipped unless X
        /// and Y are both homed, servo-on and still, and the finally still runs on those early
        /// returns.
        /// </summary>
        void CameraChangedAction(CameraSelectedChangedEvent message)
        {
            // _stageLock is also taken by click moves, the wafer-map move and autofocus tasks, so only
            // one stage action runs at a time.
            lock (_stageLock)
            {
                // The switch holds IsEventTrigger only when no wafer-map or autofocus action
                // holds it, and clears it below only then.
                bool ownsEventTrigger = false;
                _currentDispatcher.Invoke(new Action(() =>
                {
                    ownsEventTrigger = !IsEventTrigger;
                    IsEventTrigger = true;
                }));
                try
                {
                    if (CameraAxisDevices != null)
                    {
                        if (CameraAxisDevices.AxisX != null && CameraAxisDevices.AxisY != null)
                        {
                            AxisState xAxisState = new AxisState();
                            GlobalDevice.CameraAxisDevices.AxisX.GetState(ref xAxisState);
                            if (!xAxisState.AlreadyHome) return;
                            if (!xAxisState.Servo) return;
                            if (xAxisState.Moving) return;

                            AxisState yAxisState = new AxisState();
                            GlobalDevice.CameraAxisDevices.AxisY.GetState(ref yAxisState);
                            if (!yAxisState.AlreadyHome) return;
                            if (!yAxisState.Servo) return;
                            if (yAxisState.Moving) return;

                            // The bound camera control is switched off on the UI thread before any
                            // motion starts.
                            _currentDispatcher.Invoke(new Action(() =>
                            {
                                IsCameraEnable = false;
                            }));

                            Point cameraCurPos = new Point(CameraAxisDevices.AxisX.GetCmdPosition(),
                                CameraAxisDevices.AxisY.GetCmdPosition());

                            // Converts the current stage point from the old camera's frame to the
                            // target point for the new camera.
                            Point cameraChangeTargetPos =
                                Algorithm.Instance.CameraPointConvert(message.OldSelectedCameraId,
                                    message.NewSelectedCameraId, cameraCurPos);

                            SafeMotorMotion.SafeAbsoluteMove_X(cameraChangeTargetPos.X);
                            SafeMotorMotion.SafeAbsoluteMove_Y(cameraChangeTargetPos.Y);

                            // The Z focus move starts after X and Y are commanded, and all three
                            // axes are awaited before the control is enabled again.
                            SafeMotorMotion.SafeMoveToCameraFocus(message.NewSelectedCameraId);

                            CameraAxisDevices.AxisX.WaitPosition();
                            CameraAxisDevices.AxisY.WaitPosition();
                            CameraAxisDevices.AxisZ.WaitPosition();

                            _currentDispatcher.Invoke(new Action(() =>
                            {
                                IsCameraEnable = true;
                            }));

                            Thread.Sleep(100);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                }
                finally
                {
                    // The 100 ms pause runs before IsEventTrigger is cleared, so a new wafer-map
                    // event cannot start right after a switch. The camera control is enabled
                    // again here too, so a failed move does not leave it disabled.
                    Thread.Sleep(100);
                    _currentDispatcher.Invoke(new Action(() =>
                    {
                        if (ownsEventTrigger)
                        {
                            IsEventTrigger = false;
                        }
                        IsCameraEnable = true;
                    }));
                }
            }
        }

        /// <summary>
        /// Cleared by the camera-switch and wafer-map paths before they move and set again when
        /// they finish, fail or skip.
        /// </summary>
        private bool _isCameraEnable = true;

        public bool IsCameraEnable
        {
            get => _isCameraEnable;
            set
            {
                _isCameraEnable = value;
                this.OnPropertyChanged(nameof(IsCameraEnable));
            }
        }

        #endregion

        /// <summary>
        /// Moves the stage to a point picked on the wafer map; the handler returns at once and the
        /// move runs on a task under _stageLock. The point is scaled from the map radius to the
        /// recipe wafer radius: diameter 300 with a message radius of 100 gives scale 1.5, so (20,
        /// -40) becomes (30, -60).
        /// </summary>
        public void Handle(WaferModeTriggerEvent message)
        {
            try
            {
                if (ControlVisibility != Visibility.Visible)
                    return;

                // Checked and set on the calling thread before the task starts, so a pick made
                // while one is pending is dropped.
                if (IsEventTrigger)
                    return;
                IsEventTrigger = true;
                Task.Factory.StartNew(() =>
                {
                    lock (_stageLock)
                    {
                        try
                        {
                            // A missing wafer parameter makes the Diameter read throw, which the
                            // catch below logs.
                            IParamList paramList = (IParamList)IoC.Get<ZallavoFramework.Core.Interfaces.IParameterManager>();

                            WaferInfoParameter waferInfoParameter = null;

                            // While a recipe is being edited, the opened recipe's wafer info is
                            // used instead of the active recipe's.
                            bool isInRecipeEditing = IoC.Get<ISwitchViewMonitor>().GetIsInRecipeEditing();
                            if (isInRecipeEditing)
                            {
                                waferInfoParameter =
                                    paramList.GetRecipeOpenParameter<WaferInfoParameter>()?
                                    .Parameter;
                            }
                            else
                            {
                                waferInfoParameter = paramList
                                    .GetRecipeParameter<WaferInfoParameter>();
                            }

                            var radiusScale = waferInfoParameter.Diameter / 2 / message.Radius;

                            // 水平方向均按圆盘的半径
                            message.RelativePointX = message.RelativePointX * radiusScale;

                            // 垂直方向均按圆盘的半径
                            message.RelativePointY = message.RelativePointY * radiusScale;

                            // Only the X and Y moving flags are checked here, not homing or servo
                            // as in a camera switch; a moving axis skips the pick and the finally
                            // re-arms the flag.
                            if ((CameraAxisDevices != null) &&
                                (CameraAxisDevices.AxisX != null) &&
                                (CameraAxisDevices.AxisY != null))
                            {
                                AxisState xAxisState = new AxisState();
                                GlobalDevice.CameraAxisDevices.AxisX.GetState(ref xAxisState);
                                if (xAxisState.Moving) return;

                                AxisState yAxisState = new AxisState();
                                GlobalDevice.CameraAxisDevices.AxisY.GetState(ref yAxisState);
                                if (yAxisState.Moving) return;

                                _currentDispatcher.Invoke(new Action(() =>
                                {
                                    IsCameraEnable = false;
                                }));

                                Point cameraCurPos = new Point(CameraAxisDevices.AxisX.GetCmdPosition(),
                                           CameraAxisDevices.AxisY.GetCmdPosition());

                                // The turn axis position and the selected camera id go with the
                                // scaled point into the conversion that yields the X/Y stage
                                // target.
                                var currentRuler = CameraAxisDevices.AxisTurn.GetCmdPosition();

                                Point relativePosition = new Point(message.RelativePointX, message.RelativePointY);

                                Point rotatedRelativePos = CommonOperation.Instance.GetPointFromRotateCenterToRuler(CameraAxisDevices.SelectedHardwareDevice.Camera.Id, currentRuler, relativePosition);

                                SafeMotorMotion.SafeAbsoluteMove_X(rotatedRelativePos.X);
                                SafeMotorMotion.SafeAbsoluteMove_Y(rotatedRelativePos.Y);

                                SafeMotorMotion.SafeMoveToCameraFocus(CameraAxisDevices.SelectedHardwareDevice.Camera.Id);

                                // Waits for X, Y and the Z focus move before the control is
                                // enabled again.
                                CameraAxisDevices.AxisX.WaitPosition();
                                CameraAxisDevices.AxisY.WaitPosition();
                                CameraAxisDevices.AxisZ.WaitPosition();

                                _currentDispatcher.Invoke(new Action(() =>
                                {
                                    IsCameraEnable = true;
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                        }
                        finally
                        {
                            // Clearing the flag in finally re-arms wafer-map events after a skip
                            // or an exception, and the camera control is enabled again.
                            _currentDispatcher.Invoke(new Action(() =>
                            {
                                IsEventTrigger = false;
                                IsCameraEnable = true;
                            }));
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the autofocus task and waits on a worker for its IsDone, polling every 100 ms and
        /// giving up after 30000 ms. _stageLock is held for the whole wait, so queued camera
        /// switches and wafer-map moves wait too; on timeout only the wait ends, as nothing here
        /// stops the task.
        /// </summary>
        public void Handle(WaferModeAutoFocusEvent message)
        {
            try
            {
                if (ControlVisibility != Visibility.Visible)
                    return;

                if (IsEventTrigger)
                    return;
                IsEventTrigger = true;
                lock (_autoFocusLock)
                {
                    Task.Factory.StartNew(() =>
                    {
                        lock (_stageLock)
                        {
                            try
                            {
                                // Set on the shared task before it starts; it is not reset here.
                                this._autoFocusMotion.IsCameraAxisViewDoAutoFocus = true;

                                TaskManager.Instance.AsyncStart(this._autoFocusMotion, false);

                                Stopwatch stopWatch = new Stopwatch();
                                stopWatch.Restart();
                                while (!this._autoFocusMotion.IsDone)
                                {
                                    if (stopWatch.ElapsedMilliseconds > 30000)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                }

                            }
                            catch (Exception ex)
                            {
                                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                            }
                            finally
                            {
                                _currentDispatcher.Invoke(new Action(() =>
                                {
                                    // Clearing the flag on the dispatcher re-arms wafer-map and
                                    // autofocus requests whether autofocus finished, timed out or
                                    // threw.
                                    IsEventTrigger = false;
                                }));
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
