/*
 * Runs a wafer auto-alignment sequence on a camera stage. Check refuses to start unless the X, Y,
 * Turn and Z axes are servo-enabled and homed, then publishes a MotionStatusEvent. Do runs the
 * enabled steps, and Finish publishes the same event type with its two flags swapped. The caller
 * sets the flag properties before a run, and Do combines each flag with a matching
 * StepConfigManager entry that must exist, be marked IsDo and name a camera in the hardware device
 * list. Steps run as edge recognition, low-magnification angle correction, then high-magnification
 * angle adjustment and street calibration, either for the selected street or, in test mode, for
 * every street. Street calibration stores the located reference position in CuttingDataManager's
 * data and saves it, and any exception in Do is logged and shown rather than rethrown.
 */
using ZallavoControl.Controls;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallaVoGeneralLog.Extension;
using MwFramework.Controls.UIControl;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using System;
using System.Windows;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    /// <summary>
    /// A run task whose five flags are set from outside and then read by Do. Nothing in this class
    /// resets them, so a flag keeps its value across runs on the same instance until its setter is
    /// called again.
    /// </summary>
    public class AutoAlignMotion : DelegateBase
    {
        /// <summary>
        /// Each flag property is write-only. Its value is read back only through the backing field
        /// inside Do, where it gates one step or, for the test flag, chooses between the per-street
        /// loop and the single-street path.
        /// </summary>
        public bool IsDoWaferEdgePattern
        {
            set
            {
                _isDoWaferEdgePattern = value;
            }
        }
        public bool IsDoLowAngleAdjust
        {
            set
            {
                _isDoLowAngleAdjust = value;
            }
        }
        public bool IsDoHighAngleAdjust
        {
            set
            {
                _isDoHighAngleAdjust = value;
            }
        }
        public bool IsDoStreetCali
        {
            set
            {
                _isDoStreetCali = value;
            }
        }
        public bool IsAutoAlignTest
        {
            set
            {
                _isAutoAlignTest = value;
            }
        }

        /// <summary>
        /// All flags start false. A run where no setter was called does nothing in Do: every step
        /// is skipped, no axis moves and no message appears.
        /// </summary>
        private bool _isDoWaferEdgePattern = false;
        private bool _isDoLowAngleAdjust = false;
        private bool _isDoHighAngleAdjust = false;
        private bool _isDoStreetCali = false;
        private bool _isAutoAlignTest = false;

        public AutoAlignMotion()
        {

        }

        /// <summary>
        /// Checks axes in the order X, Y, Turn, Z, and for each axis checks servo enable before
        /// homing. The first failing condition shows its own message and returns false, so at most
        /// one message appears per call. The base check runs only after all four axes pass.
        /// </summary>
        public override bool Check(object state)
        {
            // GetState fills the AxisState passed by ref. The Servo and AlreadyHome fields read
            // below come from that single snapshot.
            AxisState axisState_X = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisX.GetState(ref axisState_X);
            if (!axisState_X.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show("X轴未上使能");
                return false;
            }
            else
            {
                if (!axisState_X.AlreadyHome)
                {
                    ZallavoControl.Controls.MessageBox.Show("X轴未回零");
                    return false;
                }
            }

            AxisState axisState_Y = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisY.GetState(ref axisState_Y);
            if (!axisState_Y.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show("Y轴未上使能");
                return false;
            }
            else
            {
                if (!axisState_Y.AlreadyHome)
                {
                    ZallavoControl.Controls.MessageBox.Show("Y轴未回零");
                    return false;
                }
            }

            AxisState axisState_Turn = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisTurn.GetState(ref axisState_Turn);
            if (!axisState_Turn.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show("Turn轴未上使能");
                return false;
            }
            else
            {
                if (!axisState_Turn.AlreadyHome)
                {
                    ZallavoControl.Controls.MessageBox.Show("Turn轴未回零");
                    return false;
                }
            }

            AxisState axisState_Z = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisZ.GetState(ref axisState_Z);
            if (!axisState_Z.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show("Z轴未上使能");
                return false;
            }
            else
            {
                if (!axisState_Z.AlreadyHome)
                {
                    ZallavoControl.Controls.MessageBox.Show("Z轴未回零");
                    return false;
                }
            }

            // A failing base check returns before any event is published. No MotionStatusEvent is
            // sent on any path that returns false.
            if (!base.Check(state))
            {
                return false;
            }

            //发送事件锁定界面
            var events = IoC.Get<Stylet.IEventAggregator>();
            // The null-conditional skips publishing when no aggregator is registered. Finish later
            // sends the matching event with the two flags reversed.
            events?.Publish(new MotionStatusEvent(true, false));
            return true;
        }

        /// <summary>
        /// Runs the steps in a fixed order and shares selectedCamera and step between them. Each
        /// step resets selectedCamera before its own lookup. A missing or disabled step entry only
        /// skips that step. An enabled step whose camera cannot be found shows a message and
        /// returns from Do, so every later step is skipped too.
        /// </summary>
        public override void Do(object state)
        {
            try
            {
                IParamList rParameterManager = IoC.Get<IParameterManager>() as IParamList;

                // Either parameter is null when the open recipe lacks it. The edge and coarse
                // steps dereference WaferAlignParameter, so the catch below ends the run and
                // reports the fault.
                WaferAlignParameter rWaferAlignParameter = rParameterManager.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                
                // WaferInfoParameter is only handed to the edge recognition step. The later steps
                // do not read it.
                WaferInfoParameter rWaferInfoParameter = rParameterManager.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;

                MwCameraExtend selectedCamera = null;

                StepItem step = null;

                // Edge recognition runs only when both the flag and the configured step's IsDo are
                // true. A null step entry skips it silently.
                if (_isDoWaferEdgePattern)
                {
                    step = StepConfigManager.Instance.GetStepItem("边缘识别");
                    if (step != null)
                    {
                        if (step.IsDo)
                        {
                            selectedCamera = null;
                            // The step names its camera by Id. Find yields the first device whose
                            // camera Id matches, or null, and the null case is turned into the
                            // message below.
                            var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                            if (camera != null)
                            {
                                selectedCamera = camera.Camera;
                            }
                            if (selectedCamera == null)
                            {
                                ZallavoControl.Controls.MessageBox.Show("边缘识别相机为空");
                                return;
                            }

                            // The edge task instance is fetched from TaskManager by type. Its
                            // camera and both parameter objects are assigned before Run so the
                            // task sees this recipe's values.
                            WaferRegionInspectMotion waferCenterInspectMotion = (WaferRegionInspectMotion)TaskManager.Instance.GetIntance(typeof(WaferRegionInspectMotion));
                            waferCenterInspectMotion.SelectedCamera = selectedCamera;
                            waferCenterInspectMotion.WaferCenterInspectParameter = rWaferAlignParameter.WaferEdgeCali;
                            waferCenterInspectMotion.WaferInfoParameter = rWaferInfoParameter;

                            waferCenterInspectMotion.Run(new object());
                        }
                    }
                }

                // The coarse angle correction first positions the low-magnification camera over an
                // offset point on the wafer, then measures and corrects the angle up to three
                // times.
                if (_isDoLowAngleAdjust)
                {
                    step = StepConfigManager.Instance.GetStepItem("低倍角度");
                    if (step != null)
                    {
                        if (step.IsDo)
                        {
                            selectedCamera = null;
                            var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                            if (camera != null)
                            {
                                selectedCamera = camera.Camera;
                            }
                            if (selectedCamera == null)
                            {
                                ZallavoControl.Controls.MessageBox.Show("低倍角度相机为空");
                                return;
                            }

                            LowAngleCalibrationParameter lowAngleCalibrationSetting = rWaferAlignParameter.LowAngleCali;

                            // The offset is taken from the recipe's LowCenterOffsetX and
                            // LowCenterOffsetY, relative to the wafer.
                            Point offset = new Point(lowAngleCalibrationSetting.LowCenterOffsetX, lowAngleCalibrationSetting.LowCenterOffsetY);

                            // The commanded turn position, not a measured one, is what maps the
                            // wafer offset into stage coordinates for this camera.
                            double angle_turn = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();

                            // Converts the wafer-relative offset into ruler coordinates for this
                            // camera at the current turn angle. The X and Y moves below go to that
                            // point.
                            Point p = CommonOperation.Instance.GetPointFromWaferToRuler(selectedCamera.Id, angle_turn, offset);
                            SafeMotorMotion.SafeAbsoluteMove_X(p.X, false, false);
                            SafeMotorMotion.SafeAbsoluteMove_Y(p.Y, false, false);
                            // The focus move is issued after the X and Y moves. Both X and Y are
                            // waited on before the first angle measurement, so the image is taken
                            // at the mapped point.
                            SafeMotorMotion.SafeMoveToCameraFocus(selectedCamera.Id, false);
                            SafeMotorMotion.WaitPosition_X();
                            SafeMotorMotion.WaitPosition_Y();

                            // degree starts at 360 so the loop body runs at least once whenever
                            // AngleLimit is below 360. Example with a limit of 0.02: a reading of
                            // 0.3 leaves 2 tries, 0.01 next stops the loop with 1 try left.
                            int lowAngleCaliTimes = 3;
                            double degree = 360;
                            //误差大于阙值，则需要调整，调整三次，如果仍然大于阙值，则提示用户
                            while (Math.Abs(degree)> lowAngleCalibrationSetting.AngleLimit && lowAngleCaliTimes > 0)
                            {
                                ImageIdentificationResult imageIdentificationResult;

                                // AngleCalculate assigns degree on every pass through its out
                                // parameter. A false return only skips publishing the drawing
                                // result, and the attempt still counts against the three tries.
                                if (LowAngleCalculate.Instance.AngleCalculate(selectedCamera, lowAngleCalibrationSetting, true, out degree, out imageIdentificationResult))
                                {
                                    //发送事件绘制结果
                                    var events = IoC.Get<Stylet.IEventAggregator>();
                                    events?.Publish(new PatternResultEvent(imageIdentificationResult));
                                }
                                // The counter drops on every pass whether or not recognition
                                // succeeded. Three failed recognitions therefore exhaust the loop.
                                lowAngleCaliTimes--;
                            }

                            // The prompt appears only when all three tries were used and the last
                            // reading is still outside the limit.
                            if (lowAngleCaliTimes==0 && Math.Abs(degree) > lowAngleCalibrationSetting.AngleLimit)
                            {
                                ZallavoControl.Controls.MessageBox.Show("粗调三次没达到误差范围,请重新调整");
                            }

                            // For any street type other than CH1, the turn axis is rotated to
                            // that street's stored angle after the coarse correction. This uses
                            // the street currently selected in WaferChannelCalibrationParameter.
                            // Find returns null if the cutting data has no entry of that type, and
                            // reading ChannelAngle then throws; the catch at the end of Do ends
                            // the run and reports the fault.
                            if(WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.ChannelType != Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType.CH1)
                            {
                                Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType channelType = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.ChannelType;
                                var channelAngle = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType).ChannelAngle;
                                SafeMotorMotion.SafeAbsoluteMove_Turn(channelAngle);
                            }
                        }
                    }
                }

                // Test mode runs the high-angle and street steps once per entry of
                // ChannelCalibrationList, making each entry the selected one first. An empty list
                // runs neither step. Afterwards the selection is left on the last entry.
                if (_isAutoAlignTest)
                {
                    for (int i = 0; i < WaferChannelCalibrationParameter.Instance.ChannelCalibrationList.Count; i++)
                    {
                        // Both the high-angle task and the street step read their parameters from
                        // SelectedChannelCalibrationParameter. This assignment must come first in
                        // each pass.
                        WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance.ChannelCalibrationList[i];
                            if (_isDoHighAngleAdjust)
                            {
                                // The step entry is looked up again on every pass. A null entry
                                // skips the high-angle step for this street only.
                                step = StepConfigManager.Instance.GetStepItem("高倍角度");
                                if (step != null)
                                {
                                    if (step.IsDo)
                                    {
                                        selectedCamera = null;
                                        var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                                        if (camera != null)
                                        {
                                            selectedCamera = camera.Camera;
                                        }
                                        if (selectedCamera == null)
                                        {
                                            ZallavoControl.Controls.MessageBox.Show("高倍角度相机为空");
                                            // Returning here ends the whole run, not just this
                                            // street. Streets later in the list are not processed.
                                            return;
                                        }

                                        // The high-angle task gets the selected street's
                                        // HighAngleCalibrationParameter and WaferChannelItem, so
                                        // each pass adjusts against the current street's settings.
                                        HighAngleAdjust_CaliMotion highAngleCaliMotion = (HighAngleAdjust_CaliMotion)TaskManager.Instance.GetIntance(typeof(HighAngleAdjust_CaliMotion));
                                        highAngleCaliMotion.SelectedCamera = selectedCamera;
                                        highAngleCaliMotion.HighAngleCalibrationSetting = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                                        highAngleCaliMotion.WaferChannelItem = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.WaferChannelItem;

                                        highAngleCaliMotion.Run(new object());
                                    }
                                }
                            }

                            // Street calibration re-locates the street's pattern with the
                            // high-magnification camera and stores where it was found.
                            if (_isDoStreetCali)
                            {
                                step = StepConfigManager.Instance.GetStepItem("切割道标定");
                                if (step != null)
                                {
                                    if (step.IsDo)
                                    {
                                        selectedCamera = null;
                                        var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                                        if (camera != null)
                                        {
                                            selectedCamera = camera.Camera;
                                        }
                                        if (selectedCamera == null)
                                        {
                                            ZallavoControl.Controls.MessageBox.Show("切割道标定相机为空");
                                            // As with the high-angle step, a missing camera ends
                                            // the entire loop and run, not only this street.
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // A street step that is not done is skipped, as the other
                                        // steps are; it is the last step of the pass.
                                        continue;
                                    }

                                    // The street's taught Point_X and Point_Y are mapped through
                                    // the current commanded turn angle into stage coordinates. The
                                    // turn angle may have been changed by the coarse step or the
                                    // high-angle task before this point.
                                    HighAngleCalibrationParameter highAngleCalibrationSetting = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                                    double turnAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                                    Point p1 = HighAngleCalculate.Instance.GetPointFromBaseToRuler(selectedCamera, turnAngle, new Point((highAngleCalibrationSetting.Point_X), (highAngleCalibrationSetting.Point_Y)));
                                    // The focus move is issued before X and Y here, the reverse of
                                    // the coarse step. Only X and Y are explicitly waited on
                                    // before the image is snapped.
                                    SafeMotorMotion.SafeMoveToCameraFocus(selectedCamera.Id,true);
                                    SafeMotorMotion.SafeAbsoluteMove_X(p1.X, true, false);
                                    SafeMotorMotion.SafeAbsoluteMove_Y(p1.Y, true, false);
                                    SafeMotorMotion.WaitPosition_X();
                                    SafeMotorMotion.WaitPosition_Y();

                                    // The model file comes from the selected street's high-angle
                                    // parameters, so each street is matched against its own
                                    // template.
                                    string modelFileName = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;
                                    Point newPoint = new Point();
                                    ImageIdentificationResult identificationResultForRealTimeShow = null;
                                    // The commanded X and Y, read after both waits, are passed to
                                    // PatternModel together with a freshly snapped image and the
                                    // street's model file.
                                    Point patternCenterPoint = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                                    bool isPatternOk = VisionProcess.Instance.PatternModel(selectedCamera.SnapImage(), selectedCamera.Id, modelFileName, patternCenterPoint, ref identificationResultForRealTimeShow);
                                    if (isPatternOk)
                                    {
                                        // The match's RulerCenter becomes the street's new
                                        // reference position and the target of the final X and Y
                                        // moves.
                                        newPoint = identificationResultForRealTimeShow.RulerCenter;
                                        //发送事件绘制结果
                                        var events = IoC.Get<Stylet.IEventAggregator>();
                                        events?.Publish(new PatternResultEvent(identificationResultForRealTimeShow));
                                        Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType channelType = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.ChannelType;
                                        // Find gives null when the cutting data has no entry for
                                        // this street type. The assignments below then throw into
                                        // the catch at the end of Do.
                                        ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                                        channelData.ReferenceXPosition = newPoint.X;
                                        channelData.ReferenceYPosition = newPoint.Y;
                                        // Write saves the updated cutting data before the stage
                                        // moves, so the new reference is already persisted if a
                                        // later move throws.
                                        CuttingDataManager.CuttingData.Write();
                                        // The stage is moved onto the found centre. These moves
                                        // are not waited on before the next street's pass begins.
                                        SafeMotorMotion.SafeAbsoluteMove_X(newPoint.X, true, false);
                                        SafeMotorMotion.SafeAbsoluteMove_Y(newPoint.Y, true, false);
                                    }
                                    else
                                    {
                                        // A null result and any unrecognised error both get the
                                        // generic failure text. Only the two listed ErrString
                                        // values are shown verbatim. A failed match does not stop
                                        // the loop; the next street still runs.
                                        if (identificationResultForRealTimeShow == null)
                                        {
                                            ZallavoControl.Controls.MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                        }
                                        else if (identificationResultForRealTimeShow.ErrString == "未制作模板" || identificationResultForRealTimeShow.ErrString == "图像宽高设置有误")
                                        {
                                            ZallavoControl.Controls.MessageBox.Show(identificationResultForRealTimeShow.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                        }
                                        else
                                        {
                                            ZallavoControl.Controls.MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                        }
                                    }
                                }
                            }
                    }
                }
                else
                {
                    // Without test mode, the high-angle and street steps run once for whichever
                    // street is already selected in WaferChannelCalibrationParameter.
                    if (_isDoHighAngleAdjust)
                    {
                        step = StepConfigManager.Instance.GetStepItem("高倍角度");
                        if (step != null)
                        {
                            if (step.IsDo)
                            {
                                selectedCamera = null;
                                var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                                if (camera != null)
                                {
                                    selectedCamera = camera.Camera;
                                }
                                if (selectedCamera == null)
                                {
                                    ZallavoControl.Controls.MessageBox.Show("高倍角度相机为空");
                                    // As elsewhere, a missing camera ends Do here, so street
                                    // calibration does not run either.
                                    return;
                                }

                                HighAngleAdjust_CaliMotion highAngleCaliMotion = (HighAngleAdjust_CaliMotion)TaskManager.Instance.GetIntance(typeof(HighAngleAdjust_CaliMotion));
                                highAngleCaliMotion.SelectedCamera = selectedCamera;
                                highAngleCaliMotion.HighAngleCalibrationSetting = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                                highAngleCaliMotion.WaferChannelItem = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.WaferChannelItem;

                                highAngleCaliMotion.Run(new object());
                            }
                        }
                    }

                    // Same street calibration sequence as the test-mode pass, applied once to the
                    // current selection.
                    if (_isDoStreetCali)
                    {
                        step = StepConfigManager.Instance.GetStepItem("切割道标定");
                        if (step != null)
                        {
                            if (step.IsDo)
                            {
                                selectedCamera = null;
                                var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                                if (camera != null)
                                {
                                    selectedCamera = camera.Camera;
                                }
                                if (selectedCamera == null)
                                {
                                    ZallavoControl.Controls.MessageBox.Show("切割道标定相机为空");
                                    return;
                                }
                            }
                            else
                            {
                                // A street step that is not done is skipped, as the other steps
                                // are; it is the last step of the run.
                                return;
                            }

                            // The taught point is mapped through the commanded turn angle after
                            // any high-angle adjustment above has run.
                            HighAngleCalibrationParameter highAngleCalibrationSetting = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                            double turnAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                            Point p1 = HighAngleCalculate.Instance.GetPointFromBaseToRuler(selectedCamera,turnAngle, new Point((highAngleCalibrationSetting.Point_X), (highAngleCalibrationSetting.Point_Y)));
                            SafeMotorMotion.SafeMoveToCameraFocus(selectedCamera.Id,true);
                            SafeMotorMotion.SafeAbsoluteMove_X(p1.X, true, false);
                            SafeMotorMotion.SafeAbsoluteMove_Y(p1.Y, true, false);
                            SafeMotorMotion.WaitPosition_X();
                            SafeMotorMotion.WaitPosition_Y();

                            string modelFileName = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;
                            Point newPoint = new Point();
                            ImageIdentificationResult identificationResultForRealTimeShow = null;
                            Point patternCenterPoint = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                            // PatternModel receives a new snapped image, the street's model file
                            // and the commanded X and Y read after the waits. It fills the result
                            // through ref.
                            bool isPatternOk = VisionProcess.Instance.PatternModel(selectedCamera.SnapImage(), selectedCamera.Id, modelFileName, patternCenterPoint, ref identificationResultForRealTimeShow);
                            if (isPatternOk)
                            {
                                newPoint = identificationResultForRealTimeShow.RulerCenter;
                                //发送事件绘制结果
                                var events = IoC.Get<Stylet.IEventAggregator>();
                                events?.Publish(new PatternResultEvent(identificationResultForRealTimeShow));
                                Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType channelType = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.ChannelType;
                                // A missing cutting-data entry for the selected street type makes
                                // the next assignments throw into the catch below.
                                ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                                channelData.ReferenceXPosition = newPoint.X;
                                channelData.ReferenceYPosition = newPoint.Y;
                                // The reference is saved before the final moves, which are not
                                // waited on before Do returns.
                                CuttingDataManager.CuttingData.Write();
                                SafeMotorMotion.SafeAbsoluteMove_X(newPoint.X, true, false);
                                SafeMotorMotion.SafeAbsoluteMove_Y(newPoint.Y, true, false);
                            }
                            else
                            {
                                // The message choice matches the test-mode branch: the generic
                                // text for null or unknown errors, the ErrString itself for the
                                // two listed values.
                                if (identificationResultForRealTimeShow == null)
                                {
                                    ZallavoControl.Controls.MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                else if (identificationResultForRealTimeShow.ErrString == "未制作模板" || identificationResultForRealTimeShow.ErrString == "图像宽高设置有误")
                                {
                                    ZallavoControl.Controls.MessageBox.Show(identificationResultForRealTimeShow.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                else
                                {
                                    ZallavoControl.Controls.MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                        }
                    }
                }
                
            }
            catch (Exception e)
            {
                // Any exception from any step ends the remaining steps and is caught here.
                // e.ToString() puts the type, message and stack trace in the log, while the
                // operator sees only the message.
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// The base Finish runs first, then a MotionStatusEvent is published with the flags
        /// reversed from the one Check sends after passing.
        /// </summary>
        public override void Finish()
        {
            base.Finish();
            //发送事件解锁界面
            var events = IoC.Get<Stylet.IEventAggregator>();
            events?.Publish(new MotionStatusEvent(false, true));
        }

        /// <summary>
        /// Standalone edge recognition. It moves to the taught edge point and the CH1 street
        /// angle, sets lights, exposure and gain, waits for all moves, then runs the centre
        /// calculation. CheckCancel between stages lets a cancel stop it before the camera is used.
        /// </summary>
        private bool WaferEdgePattern()
        {
            try
            {
                IParamList rParameterManager = IoC.Get<IParameterManager>() as IParamList;

                // A recipe without WaferAlignParameter leaves this null. The next line then throws
                // into the catch, which shows the message and returns false.
                WaferAlignParameter rWaferAlignParameter = rParameterManager.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;

                WaferCenterCalibrationParameter rWaferCenterCali = rWaferAlignParameter.WaferEdgeCali;

                MwCameraExtend selectedCamera = null;

                // Unlike the edge step in Do, step.IsDo is not checked here. Only an existing step
                // entry whose camera Id is found is needed.
                StepItem step = StepConfigManager.Instance.GetStepItem("边缘识别");
                if (step != null)
                {
                    var camera = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                    if (camera != null)
                    {
                        selectedCamera = camera.Camera;
                    }
                }
                if (selectedCamera == null)
                {
                    ZallavoControl.Controls.MessageBox.Show("边缘识别相机为空");
                    return false;
                }

                // The focus, X and Y moves are issued first and the turn move after them. All
                // three axes are waited on together further down.
                SafeMotorMotion.SafeMoveToCameraFocus(selectedCamera.Id, true, true);
                SafeMotorMotion.SafeAbsoluteMove_X(rWaferCenterCali.Point_X, false, false);
                SafeMotorMotion.SafeAbsoluteMove_Y(rWaferCenterCali.Point_Y, false, false);

                //调整角度
                IParamList rParameterManagerOther = (IParamList)IoC.Get<IParameterManager>();
                // Street angles here come from the recipe's WaferChannelListItem, whereas Do reads
                // street data from CuttingDataManager.
                WaferChannelListItem waferChannelListItem = rParameterManagerOther.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                // Throws when the open recipe has no CH1 street entry. The catch logs the
                // exception and shows its message.
                var ch1Channel = waferChannelListItem.WaferChannelList.Find(w => w.ChannelType == Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType.CH1);
                double turnAngle = ch1Channel.Angle;
                SafeMotorMotion.SafeAbsoluteMove_Turn(turnAngle, false, false);

                CheckCancel();

                //根据当前选择光源控制器
                LightValueListParameter lightValueList = rWaferCenterCali.LightValueList;
                CommonOperation.Instance.TurnLightsOn(lightValueList, selectedCamera.Id);

                CheckCancel();

                // The same device is looked up again by the chosen camera's Id so its exposure and
                // gain can be set from the edge parameters.
                var cameraDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == selectedCamera.Id);
                cameraDevice.Exposure = rWaferCenterCali.Exposure;
                cameraDevice.Gain = rWaferCenterCali.Gain;

                CheckCancel();

                // Lights, exposure and gain are applied before these waits. The centre calculation
                // starts only after the X, Y and Turn waits return.
                SafeMotorMotion.WaitPosition_X();
                SafeMotorMotion.WaitPosition_Y();
                SafeMotorMotion.WaitPosition_Turn();

                CheckCancel();

                // The turn angle passed here must be the CH1 street angle moved to above, since
                // the centre calculation uses it.
                if (!WaferCenterCalculate.Instance.CenterCalculate(this, turnAngle, selectedCamera, rWaferCenterCali))
                {
                    ZallavoControl.Controls.MessageBox.Show("边缘识别标定失败");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // The exception is logged with its stack trace and its message shown. Returning
                // false gives the caller the same result as a failed centre calculation.
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
