/*
 * Drives the camera stage across the streets of one wafer channel so each street can be checked in
 * turn, as a DelegateBase job with Check, Do and Finish overrides. Settings arrive through
 * write-only properties and must be set before Check, which reads them without null tests. Check
 * validates the camera, exposure, gain, lights, four axes and the die-block height, and asks the
 * operator before going on with a zero gain or light; it then publishes a motion-start event, and
 * Finish publishes the matching stop event. Do applies the light and camera settings, maps the
 * channel reference point from camera to real coordinates, builds the street Y list and visits a
 * subset of it, with CheckCancel calls between steps so a cancel ends the run.
 */
using ZallavoControl.Controls;
using MwFramework.Controls.UIControl;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Stylet;
using System;
using System.Collections.Generic;
using System.Threading;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Vision = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm;
using MessageBox = ZallavoControl.Controls.MessageBox;
using System.Windows;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using ZallaVoGeneralLog.Extension;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    public class StreetCaliMotion : MwFramework.ManagerService.DelegateBase
    {
        MwCameraExtend _selectedCamera;
        HighAngleCalibrationParameter _highAngleCalibrationSetting;
        WaferInfoParameter _waferInfoSetting;
        SemiTermDef.EChannelType _channelType;
        public bool IsStopScan
        {
            get { return _isStopScan; }
            set { _isStopScan = value; }
        }
        /// <summary>
        /// Number of streets skipped between visited ones: Do visits index i only when i %
        /// (_stepInterval + 1) is 0, so the default 3 visits indices 0, 4, 8, and 0 visits every
        /// street.
        /// </summary>
        int _stepInterval = 3;
        double _lineCenterPosition_Ruler_X_1;
        double _lineCenterPosition_Ruler_Y_1;
        double _step = 0;
        WaferChannelItem _waferChannelItem;
        /// <summary>
        /// When true, Do rethrows any exception instead of reporting it.
        /// </summary>
        bool _isStopScan = false;

        public double LineCenterPosition_Ruler_X_1
        {
            set => _lineCenterPosition_Ruler_X_1 = value;
        }

        public double LineCenterPosition_Ruler_Y_1
        {
            set => _lineCenterPosition_Ruler_Y_1 = value;
        }

        public WaferChannelItem WaferChannelItem
        {
            set => _waferChannelItem = value;
        }

        public MwCameraExtend SelectedCamera
        {
            set => _selectedCamera = value;
        }

        public HighAngleCalibrationParameter HighAngleCalibrationSetting { set => _highAngleCalibrationSetting = value; }

        public WaferInfoParameter WaferInfoSetting
        {
            set => _waferInfoSetting = value;
        }

        public int StepInterval
        {
            set => _stepInterval = value;
        }

        public StreetCaliMotion()
        {
        }

        /// <summary>
        /// Tests run in a fixed order and the first failure shows a message and returns false; a
        /// zero gain or zero light value only asks, and the run goes on if the operator answers
        /// Yes.
        /// </summary>
        public override bool Check(object state)
        {
            if (_selectedCamera == null || _selectedCamera.Camera == null)
            {
                MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!_selectedCamera.Camera.IsGrabbing)
            {
                MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (_highAngleCalibrationSetting.Exposure == 0)
            {
                MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (_highAngleCalibrationSetting.Gain == 0)
            {
                var result = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    return false;
                }
            }

            var lightValueList = _highAngleCalibrationSetting.LightValueList;
            foreach (var item in lightValueList)
            {
                if (item.Value == 0)
                {
                    var result = MessageBox.Show($"光源【{item.Name}】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                    if (result == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }

            // Each axis must be both servo-enabled and homed, checked for X, Y, Turn and Z in that
            // order; GetState fills the struct passed by ref, so each axis gets a fresh one.
            AxisState axisX = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisX.GetState(ref axisX);
            if (!axisX.Servo)
            {
                MessageBox.Show("X轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            if (!axisX.AlreadyHome)
            {
                MessageBox.Show("X轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            AxisState axisY = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisY.GetState(ref axisY);
            if (!axisY.Servo)
            {
                MessageBox.Show("Y轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            if (!axisY.AlreadyHome)
            {
                MessageBox.Show("Y轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            AxisState axisTurn = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisTurn.GetState(ref axisTurn);
            if (!axisTurn.Servo)
            {
                MessageBox.Show("Turn轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            if (!axisTurn.AlreadyHome)
            {
                MessageBox.Show("Turn轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            AxisState axisZ = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisZ.GetState(ref axisZ);
            if (!axisZ.Servo)
            {
                MessageBox.Show("Z轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            if (!axisZ.AlreadyHome)
            {
                MessageBox.Show("Z轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return false;
            }

            // GetStreetRealYPositionList steps by this height, and a zero pitch would never move y
            // past its bound, so its loops would not end.
            if (_waferChannelItem.DieBlockHeight == 0)
            {
                MessageBox.Show("当前Channel步进值为0，请检查步进值", "", "报警", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return false;
            }

            if (!base.Check(state))
                return false;

            // The start event is sent only after every test, including base.Check, has passed; a
            // missing aggregator still lets Check succeed.
            var eventAggregator = IoC.Get<IEventAggregator>();
            if (eventAggregator == null) return true;
            eventAggregator.Publish(new MotionStatusEvent(true, false));

            return true;
        }

        public override void Do(object state)
        {
            try
            {
                // Each CheckCancel after a setup step lets a cancel stop the run before the next
                // step.
                CommonOperation.Instance.SetAllAxisesCommon();
                SafeMotorMotion.SafeMoveToCameraFocus(_selectedCamera.Id, false);
                base.CheckCancel();

                var lightValueList = _highAngleCalibrationSetting.LightValueList;
                CommonOperation.Instance.TurnLightsOn(lightValueList, _selectedCamera.Id);
                base.CheckCancel();

                _selectedCamera.Camera.SetExposureTime(_highAngleCalibrationSetting.Exposure);
                _selectedCamera.Camera.SetGain(_highAngleCalibrationSetting.Gain);
                base.CheckCancel();

                var channelType = this._waferChannelItem.ChannelType;
                // Stored before GetStreetRealYPositionList runs, because that method looks up the
                // channel data by this field; calling it first would use an earlier or default
                // channel.
                _channelType = channelType;
                // Find returns null when no channel data matches, and the next line then throws
                // into the catch below.
                var channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                var cameraCoord = new System.Windows.Point(channelData.ReferenceXPosition, channelData.ReferenceYPosition);
                // The reference point is in camera image coordinates; it is turned into real stage
                // coordinates and shifted by the offsets onto the street centre, e.g. real (100,
                // 50) with offsets 0.5 and -0.2 gives (100.5, 49.8).
                var realPoint = Vision.Instance.GetRealByCamera(_selectedCamera.Id, cameraCoord);

                System.Windows.Point channelCaliCenterPoint = new System.Windows.Point();
                channelCaliCenterPoint.X = realPoint.X + _highAngleCalibrationSetting.XOffsetToStreetCenter;
                channelCaliCenterPoint.Y = realPoint.Y + _highAngleCalibrationSetting.YOffsetToStreetCenter;

                // The list comes back sorted ascending, so streets are visited from the lowest Y
                // to the highest.
                List<double> streetPositionList = GetStreetRealYPositionList(channelCaliCenterPoint.Y);

                for (int i = 0; i < streetPositionList.Count; i++)
                {
                    // With ten streets and an interval of 3, only indices 0, 4 and 8 pass this
                    // test.
                    if (_stepInterval != 0)
                    {
                        if (i % (_stepInterval + 1) != 0)
                        {
                            continue;
                        }
                    }

                    base.CheckCancel();
                    double y = streetPositionList[i];
                    // Each target is converted back from real coordinates to ruler coordinates for
                    // this camera; X is the same for every street and only Y changes.
                    var rulerPoint = Vision.Instance.GetRulerInCamera(_selectedCamera.Id, new System.Windows.Point(channelCaliCenterPoint.X, y));
                    SafeMotorMotion.SafeAbsoluteMove_X(rulerPoint.X);
                    SafeMotorMotion.SafeAbsoluteMove_Y(rulerPoint.Y);
                    // Both moves are started before either wait, so the X and Y axes travel at the
                    // same time.
                    SafeMotorMotion.WaitPosition_X();
                    SafeMotorMotion.WaitPosition_Y();

                    // Holds one second at each street; the cancel check at the top of the next
                    // pass can end the loop after the hold.
                    Thread.Sleep(1000);
                }

                // Reached only when the loop finishes without an exception.
                MessageBox.Show("验证完成");
            }
            catch(Exception ex)
            {
                // An exception reaches the caller only when IsStopScan is set. Otherwise the run
                // ends without the completion message, and any fault but a cancel is reported.
                if(this._isStopScan)
                {
                    throw ex;
                }
                else if (!(ex is OperationCanceledException))
                {
                    LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                    MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                }
            }         
        }

        public override void Finish()
        {
            // The stop event pairs with the start event from Check, with both flags reversed.
            base.Finish();
            var eventAggregator = IoC.Get<IEventAggregator>();
            if (eventAggregator == null) return;
            eventAggregator.Publish(new MotionStatusEvent(false, true));
        }

        /// <summary>
        /// Returns street Y positions spaced one die-block height apart through lineCenter_Y,
        /// limited to the open range (minRealY, maxRealY), sorted ascending. For example,
        /// centre 10, step 2, minRealY 3 and maxRealY 15 give 4, 6, 8, 10, 12, 14.
        /// </summary>
        List<double> GetStreetRealYPositionList(double lineCenter_Y)
        {
            List<double> streetPositionList = new List<double>();

            // Filled by GetWaferWorkRange; only the Y bounds are used to limit the street list.
            double maxRealX = 0;
            double maxRealY = 0;

            double minRealX = 0;
            double minRealY = 0;

            double waferRadius = _waferInfoSetting.Diameter / 2.0;
            var streetPitch = _waferChannelItem.DieBlockHeight;

            // Channel data is looked up again by the type stored in Do, so Do must set
            // _channelType first.
            var channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == _channelType);
            CommonOperation.Instance.GetWaferWorkRange(channelData.ChannelAngle, _channelType, out maxRealX, out maxRealY, out minRealX, out minRealY, true);

            // Walks downward from the centre, and the centre itself is included. A centre at or
            // beyond maxRealY is dropped by the inner test.
            for (double y = lineCenter_Y; y > minRealY; y -= streetPitch)
            {
                if (y < maxRealY)
                {
                    streetPositionList.Add(y);
                }
            }

            // Starts one pitch above the centre, so the centre, already added by the downward
            // loop, is not added twice.
            for (double y = lineCenter_Y + streetPitch; y < maxRealY; y += streetPitch)
            {
                if (y > minRealY)
                {
                    streetPositionList.Add(y);
                }
            }

            // The downward loop adds values in descending order and the upward loop in ascending
            // order; sorting merges both into one ascending list.
            streetPositionList.Sort();
            return streetPositionList;
        }
    }
}
