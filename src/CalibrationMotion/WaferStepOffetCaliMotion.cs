/*
 * Calibrates the step offset along one wafer channel. The caller sets the camera, parameters, line
 * centre and step interval through write-only properties, which must be set before Check and Do
 * run because both read them. Check validates the camera, exposure, gain, lights, the servo and
 * homing state of the X, Y, Turn and Z axes, and the channel pitch, then publishes a motion-status
 * event. Do plans the street Y positions across the work range and pattern-matches a sampled
 * subset of them. It then averages the measured Y spacing per index step and publishes that
 * average minus the configured pitch as the step offset. Finish publishes the closing status
 * event.
 */
using MwFramework.Controls.UIControl;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Stylet;
using System;
using System.Collections.Generic;
using System.Threading;
using ZallaVoGeneralLog.Extension;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    public class WaferStepOffetCaliMotion : DelegateBase
    {
        /// <summary>
        /// 停止扫片判断
        /// </summary>
        public bool IsStopScan
        {
            // When true, an exception in Do is rethrown to the caller instead of being logged and
            // shown to the operator.
            get { return _isStopScan; }
            set { _isStopScan = value; }
        }
        /// <summary>
        /// 相机
        /// </summary>
        private MwCameraExtend _selectedCamera;
        /// <summary>
        /// 相机
        /// </summary>
        public MwCameraExtend SelectedCamera
        {
            // Check rejects a null camera and one that is not grabbing. Do sets exposure and gain
            // on this camera and snaps every image from it.
            set { _selectedCamera = value; }
        }
        /// <summary>
        /// 角度标定参数
        /// </summary>
        private HighAngleCalibrationParameter _highAngleCalibrationSetting;
        /// <summary>
        /// 角度标定参数
        /// </summary>
        public HighAngleCalibrationParameter HighAngleCalibrationSetting
        {
            // Supplies the template file name, the minimum score, exposure, gain and light values
            // that Check and Do read.
            set { _highAngleCalibrationSetting = value; }
        }

        /// <summary>
        /// 晶圆参数
        /// </summary>
        private WaferInfoParameter _waferInfoSetting;
        /// <summary>
        /// 晶圆参数
        /// </summary>
        public WaferInfoParameter WaferInfoSetting
        {
            // Only Diameter is read from this parameter in this class.
            set { _waferInfoSetting = value; }
        }
        /// <summary>
        /// 选择当前channal相关的参数
        /// </summary>
        private WaferChannelItem _waferChannelItem;
        /// <summary>
        ///选择当前channal相关的参数
        /// </summary>
        public WaferChannelItem WaferChannelItem
        {
            // Supplies DieBlockHeight, the expected street pitch, and the ChannelType used to find
            // the channel record and its work range.
            set { _waferChannelItem = value; }
        }
        /// <summary>
        /// 针列中心X坐标标定值
        /// </summary>
        private double _lineCenterPosition_Ruler_X_1;
        /// <summary>
        /// 针列中心X坐标标定值
        /// </summary>
        public double LineCenterPosition_Ruler_X_1 
        {
            // The ruler X of the line centre. With the Y value it is converted to real coordinates
            // at the start of trajectory planning in Do.
            set { _lineCenterPosition_Ruler_X_1 = value; }
        }
        /// <summary>
        /// 针列中心Y坐标标定值
        /// </summary>
        private double _lineCenterPosition_Ruler_Y_1;
        /// <summary>
        /// 针列中心Y坐标标定值
        /// </summary>
        public double LineCenterPosition_Ruler_Y_1
        {
            set { _lineCenterPosition_Ruler_Y_1 = value; }
        }
        /// <summary>
        /// 步进间隔
        /// </summary>
        private int _stepInterval=3;
        /// <summary>
        /// 步进间隔
        /// </summary>
        public int StepInterval
        {
            // The number of planned positions skipped between measured ones. With 3, indices 0, 4,
            // 8 and so on are measured, and with 0 every index is measured.
            set { _stepInterval = value; }
        }
        /// <summary>
        /// 是否允许相机重试
        /// </summary>
        private bool _needRetry = true;
        /// <summary>
        /// 停止扫片判断
        /// </summary>
        private bool _isStopScan=false;
        /// <summary>
        /// 切换监听接口
        /// </summary>
        private ISwitchViewMonitor _switchViewMonitor;
        /// <summary>
        /// 构造函数
        /// </summary>
        public WaferStepOffetCaliMotion()
        { }

        /// <summary>
        /// Stops at the first failed condition, shows a message and returns false. Zero gain or a
        /// zero light only asks for confirmation, and No, which is also the default button, aborts.
        /// The motion-status event is published only after all local checks and base.Check pass.
        /// </summary>
        public override bool Check(object state)
        {
            if (_selectedCamera == null || _selectedCamera.Camera == null)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("使用相机连接异常"), "", "提示");
                return false;
            }
            if (!_selectedCamera.Camera.IsGrabbing)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("请打开相机连续采集"), "", "提示");
                return false;
            }
            // Zero exposure fails outright, whereas zero gain below can be accepted by the
            // operator.
            if (_highAngleCalibrationSetting.Exposure == 0)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("相机曝光值为【0】"), "", "报警");
                return false;
            }
            if (_highAngleCalibrationSetting.Gain == 0)
            {
                var result = ZallavoControl.Controls.MessageBox.Show(string.Format("相机增益为【0】，是否继续？"), "", "提示", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.No);
                if (result == System.Windows.MessageBoxResult.No)
                {
                    return false;
                }
            }
            var lightValueList = _highAngleCalibrationSetting.LightValueList;
            // Each light at zero asks separately, so several zero lights mean several
            // confirmations.
            foreach (var item in lightValueList)
            {
                if (item.Value == 0)
                {
                    var result = ZallavoControl.Controls.MessageBox.Show(string.Format("光源【{0}】光强为【0】，是否继续？", item.Name), "", "报警", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.No);
                    if (result == System.Windows.MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }
            // Each axis must be both servo-enabled and homed. X, Y, Turn and Z are checked in that
            // order.
            var xState = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisX.GetState(ref xState);
            if (!xState.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("X轴未上使能"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            if (!xState.AlreadyHome)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("X轴未回零"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            var yState = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisY.GetState(ref yState);
            if (!yState.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("Y轴未上使能"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            if (!yState.AlreadyHome)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("Y轴未回零"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            var turnState = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisTurn.GetState(ref turnState);
            if (!turnState.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("Turn轴未上使能"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            if (!turnState.AlreadyHome)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("Turn轴未回零"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            var zState = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisZ.GetState(ref zState);
            if (!zState.Servo)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("Z轴未上使能"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            if (!zState.AlreadyHome)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("Z轴未回零"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            // A zero pitch is refused because GetStreetRealYPositionList steps by it, so its loops
            // would not advance, and the offset is measured against it.
            if (_waferChannelItem.DieBlockHeight == 0)
            {
                ZallavoControl.Controls.MessageBox.Show(string.Format("当前Channel步进值为0，请检查步进值"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return false;
            }
            if (!base.Check(state))
            {
                return false;
            }
            // Finish later publishes the same event type with the two flags swapped.
            var eventAggregator = IoC.Get<IEventAggregator>();
            if (eventAggregator == null)
            { }
            else eventAggregator.Publish(new MotionStatusEvent(true,false));
            return true;
        }

        /// <summary>
        /// Sets the axes and focus, the lights and the camera exposure and gain. It then visits the
        /// planned street positions, matches the template at each, and turns the matched real Y
        /// values into a step offset. CheckCancel runs between setup steps, before each position
        /// and before each snap.
        /// </summary>
        public override void Do(object state)
        {
            // Declared outside the loops, so one result value is reused by every PatternModel
            // call, which fills it by reference.
            ImageIdentificationResult identificationResult = default(ImageIdentificationResult);
            try
            {
                //1.获取使用解析度对应的角度模板
                var modelName = _highAngleCalibrationSetting.ModelFileName;

                //2.设置轴位置
                CommonOperation.Instance.SetAllAxisesCommon();
                SafeMotorMotion.SafeMoveToCameraFocus(_selectedCamera.Id, true, true);

                //检测终止条件
                CheckCancel();

                //3.打开光源
                var lightList = _highAngleCalibrationSetting.LightValueList;
                // The lights and camera settings come from the same high-angle parameters that
                // Check validated.
                CommonOperation.Instance.TurnLightsOn(lightList, _selectedCamera.Id);

                //检测终止条件
                CheckCancel();

                //4.设置相机参数
                _selectedCamera.Camera.SetExposureTime(_highAngleCalibrationSetting.Exposure);
                _selectedCamera.Camera.SetGain(_highAngleCalibrationSetting.Gain);

                //检测终止条件
                CheckCancel();


                //5.高倍轨迹计算
                var lineCenter_Real = Algorithm.Instance.GetRealByCamera(_selectedCamera.Id, new System.Windows.Point(_lineCenterPosition_Ruler_X_1, _lineCenterPosition_Ruler_Y_1));
                var posList = GetStreetRealYPositionList(lineCenter_Real.Y);
                List<double> matchedYList = new List<double>();
                List<int> indexList = new List<int>();
                for (int i = 0; i < posList.Count; i++)
                {
                    // With StepInterval 3, i % 4 must be 0, so indices 0, 4 and 8 pass. With 0 the
                    // test is bypassed and every index is measured.
                    if (_stepInterval!=0&&i%(_stepInterval+1) != 0)
                        continue;

                    //检测终止条件
                    CheckCancel();

                    var drivePos = Algorithm.Instance.GetRulerInCamera(_selectedCamera.Id,new System.Windows.Point(lineCenter_Real.X, posList[i]));
                    // Both axis moves are issued before either WaitPosition call, so X and Y
                    // travel together.
                    SafeMotorMotion.SafeAbsoluteMove_X(drivePos.X, false, false);
                    SafeMotorMotion.SafeAbsoluteMove_Y(drivePos.Y, false, false);
                    SafeMotorMotion.WaitPosition_X();
                    SafeMotorMotion.WaitPosition_Y();

                    // A fixed one-second pause after both axes report position, before the first
                    // snap at this point.
                    Thread.Sleep(1000);


                    // Each pass snaps and matches once. The loop ends by break on a good match or
                    // on a skip, repeats on Retry, and leaves Do by exception on Cancel or a
                    // failed snap.
                    while (_needRetry)
                    {
                        //检测终止条件
                        CheckCancel();
                        // The commanded X and Y at this moment are handed to the matcher together
                        // with the image.
                        var snapPosition = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                        // A null image ends the whole run through the exception handler without
                        // offering a retry.
                        var snapVal = _selectedCamera.SnapImage();
                        if (snapVal == null)
                            throw new Exception("图像获取失败，检查相机采集状态");

                        if (VisionProcess.Instance.PatternModel(snapVal, _selectedCamera.Id, modelName, snapPosition, ref identificationResult))
                        {
                            var resultCenter = identificationResult.RulerCenter;

                            var eventAggregator = IoC.Get<IEventAggregator>();
                            if (eventAggregator == null)
                            { }
                            else eventAggregator.Publish(new PatternResultEvent(identificationResult));

                            // A match below ModelPatternMinScore is not recorded. The operator
                            // chooses Retry, skip this point, or Cancel, and Cancel is the
                            // default.
                            if (identificationResult.Score < _highAngleCalibrationSetting.ModelPatternMinScore)
                            {
                                var result = ZallavoControl.Controls.MessageBox.Show(string.Format("【Yes】重试 【No】跳过该点 【Cancel】退出流程"), "模板得分小于设置值，请检查图像/模板文件！", "报警", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.Cancel);
                                if (result == System.Windows.MessageBoxResult.Yes)
                                {
                                    continue;
                                }
                                else if (result == System.Windows.MessageBoxResult.No)
                                {
                                    break;
                                }
                                else if (result == System.Windows.MessageBoxResult.Cancel)
                                {
                                    throw new OperationCanceledException();
                                }
                            }
                            else
                            {
                                // The matched centre is converted to real coordinates. Its Y and
                                // the index i are stored together, so a spacing can later be
                                // divided by how many positions apart two matches are.
                                var resultCenter_real = Algorithm.Instance.GetRealByCamera(_selectedCamera.Id, resultCenter);
                                matchedYList.Add(resultCenter_real.Y);
                                indexList.Add(i);
                                break;
                            }
                        }
                        else
                        {
                            // A failed identification offers the same three choices as a low
                            // score.
                            var result = ZallavoControl.Controls.MessageBox.Show(string.Format("【Yes】重试 【No】跳过该点 【Cancel】退出流程"), "识别失败，请检查图像/模板文件！", "报警", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.Cancel);
                            if (result == System.Windows.MessageBoxResult.Yes)
                            {
                                continue;
                            }
                            else if (result == System.Windows.MessageBoxResult.No)
                            {
                                break;
                            }
                            else if (result == System.Windows.MessageBoxResult.Cancel)
                            {
                                throw new OperationCanceledException();
                            }
                        }

                    }
                }

                //6.获取计算步进值
                List<double> diffList = new List<double>();
                for (int i = 1; i < matchedYList.Count; i++)
                {
                    // Dividing by the index gap gives a per-position pitch even with sampling or
                    // skipped points. Matches at indices 0 and 4 with Y values 10.0 and 30.4 give
                    // 20.4 / 4 = 5.1.
                    diffList.Add((matchedYList[i] - matchedYList[i - 1]) / (indexList[i] - indexList[i - 1]));
                }
                double diffAverage = 0;
                double diffSum = 0;
                for (int i = 0; i < diffList.Count; i++)
                {
                    diffSum += diffList[i];
                }
                // With fewer than two measured points diffList is empty and no pitch can be
                // computed, so the run ends without an offset.
                if (diffList.Count == 0)
                {
                    ZallavoControl.Controls.MessageBox.Show(string.Format("有效测量点少于两个，无法计算步进偏差"), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }
                diffAverage = diffSum / diffList.Count;
                // The offset is the measured average pitch minus the configured one, so an average
                // of 5.1 against a DieBlockHeight of 5.0 gives 0.1.
                var stepOffset = diffAverage-_waferChannelItem.DieBlockHeight;

                var eventAggregator1 = IoC.Get<IEventAggregator>();
                if (eventAggregator1 == null)
                { }
                else eventAggregator1.Publish(new WaferStepOffetCali_StepOffsetEvent(stepOffset));
                // This message appears only after the offset event has been published.
                ZallavoControl.Controls.MessageBox.Show(string.Format("标定完成"), null, null, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);

            }
            catch (Exception ex)
            {
                // A stop request passes the exception on, and the operator's Cancel ends the run
                // silently. Any other fault is reported.
                if (_isStopScan)
                {
                    throw ex;
                }
                else if (!(ex is OperationCanceledException))
                {
                    // Other failures, such as a failed snap, are logged with the full exception
                    // text before the message is shown.
                    LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                    ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                }
            }
        }
        /// <summary>
        /// Runs the base Finish first, then publishes the motion-status event with the flags
        /// opposite to those Check sent.
        /// </summary>
        public override void Finish()
        {
            base.Finish();
            var eventAggregator = IoC.Get<IEventAggregator>();
            if (eventAggregator == null)
            { }
            else eventAggregator.Publish(new MotionStatusEvent(false, true));
        }
        /// <summary>
        /// 获取划片道的定位坐标
        /// </summary>
        private List<double> GetStreetRealYPositionList(double lineCenter_Y)
        {
            // Builds candidate street Y values in real coordinates. Starting at the line centre,
            // it steps down by the channel pitch, then steps up from one pitch above, keeping only
            // values strictly inside the channel's work range. The list is returned sorted in
            // ascending order.
            List<double> posList = new List<double>();

            double maxRealX = 0;
            double maxRealY = 0;
            double minRealX = 0;
            double minRealY = 0;

            var waferRadius = _waferInfoSetting.Diameter / 2.0;
            //步进值
            var streetPitch = _waferChannelItem.DieBlockHeight;

            // The channel record with a matching ChannelType supplies the angle that
            // GetWaferWorkRange uses to produce the real X and Y limits.
            ChannelData channelSetting = CuttingDataManager.CuttingData.ChannelDataList.Find(w => (w.ChannelType == _waferChannelItem.ChannelType));
            CommonOperation.Instance.GetWaferWorkRange(channelSetting.ChannelAngle, _waferChannelItem.ChannelType, out maxRealX, out maxRealY, out minRealX, out minRealY,true);
            var posTmp = lineCenter_Y;
            //扫直线坐标从下往上（大->小计算）
            while (posTmp > minRealY)
            {
                // Example: with centre 10, pitch 3 and a range of 0 to 20, this loop adds 10, 7, 4
                // and 1, and the next adds 13, 16 and 19. After sorting the list is 1, 4, 7, 10,
                // 13, 16, 19.
                if (posTmp < maxRealY)
                {
                    posList.Add(posTmp);
                }
                posTmp -= streetPitch;
            }
            // Starts one pitch above the centre so that the centre is not added twice.
            posTmp = lineCenter_Y + streetPitch;
            while (posTmp < maxRealY)
            {
                if (posTmp > minRealY)
                {
                    posList.Add(posTmp);
                }
                posTmp += streetPitch;
            }
            // Ascending order means adjacent indices are one pitch apart, which the index gaps in
            // Do rely on.
            posList.Sort();

            return posList;
        }

    }
}
