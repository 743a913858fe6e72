/*
 * Runs camera-based autofocus on the Z axis. It loads an autofocus configuration for a camera and
 * hands it to a trigger controller that sweeps Z while the camera fires. It then collects the
 * frames that arrive during the sweep and passes them to vision processing, which returns the
 * sharpest Z. AutoFocus does one sweep with the selected camera. AutoFocusAllRange first steps a
 * window upward with the camera whose Id contains "Low", then refines with the one whose Id
 * contains "High", shifting that window while the peak sits at an edge. Every sweep goes through
 * SendTriggerPos, which replaces the shared controller, option, camera and setting fields that the
 * run and the frame handler then read.
 */
using System;
using System.Collections.Generic;
using MwFramework.ATFComponent;
using MwFramework.Device.Motion;
using Zallavo.SemiFramework.DefaultConfig;
using MwFramework.Device;
using Zallavo.SemiFramework.DefaultConfig.AutoFocus;
using MwFramework.Controls.UIControl.ViewModel;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using MwFramework.ATFComponent.Interface;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using ZallavoControl.Controls;
using Stylet;
using Zallavo.SemiFramework.WaferCalibration.Event;
using ZallaVoGeneralLog.Extension;

namespace Zallavo.SemiFramework.WaferCalibration.Operation
{
    public class AutoFocusOperation
    {
        #region 字段
        /// <summary>
        /// Lock object guarding the first creation of the shared instance.
        /// </summary>
        static object syncRoot = new object();
        /// <summary>
        /// Raised by AutoFocusAllRange with the Id of each camera just before that camera's sweeps
        /// start, so listeners can follow the switch.
        /// </summary>
        public delegate void CameraDelegate(string cameraId);
        public event CameraDelegate CameraEvent;

        /// <summary>
        /// Frames collected by the handler during the current sweep. They are disposed and cleared
        /// at the start of each sweep and read as an array by vision processing once Run returns.
        /// </summary>
        private List<CameraData> _receivedCameraDataList = new List<CameraData>();

        /// <summary>
        /// volatile so a thread that skips the lock still sees a fully built instance in the
        /// double-checked getter.
        /// </summary>
        private static volatile AutoFocusOperation instance;
        /// <summary>
        /// Current trigger controller, replaced on every SendTriggerPos after the old one is
        /// cleared and disconnected.
        /// </summary>
        private ATFController _controller;
        /// <summary>
        /// Option object given to the controller; its IsFocusing flag decides whether the handler
        /// keeps or disposes an arriving frame.
        /// </summary>
        private AutoFocusOpt _autofocusOpt;
        private AutoFocusConfig _autoFocusSetting;
        private MwCamera _useCamera;
        #endregion

        #region 属性

        /// <summary>
        /// 单例模式
        /// </summary>
        public static AutoFocusOperation Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // building one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new AutoFocusOperation();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The setting stored by the last SendTriggerPos; null until the first send.
        /// </summary>
        public AutoFocusConfig _AutoFocusSetting
        {
            get
            {
                return _autoFocusSetting;
            }
        }
        #endregion

        /// <summary>
        /// Loads the port name and settings of the selected camera in Single mode into the two
        /// locals through ref, then sends trigger positions with them. The result is exactly that
        /// of SendTriggerPos.
        /// </summary>
        public bool RefreshAutoFocusData()
        {
            string portName = "";
            //设置触发
            var camera = GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Camera;
            AutoFocusConfig setting = new AutoFocusConfig();
            SafeMotorMotion.MotionInitial.RefreshAutoFocusData(ref portName, ref setting, GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EAutoFocusMode.Single, true);
                             
            if (SendTriggerPos(portName, camera, setting))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 使用自动对焦配置信息发送触发位置
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="camera"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        public bool SendTriggerPos(string portName, MwCamera camera, AutoFocusConfig setting)
        {
            // The stored setting, camera and new option object are what the later run and the
            // frame handler read, so each send replaces all of them together.
            _autoFocusSetting = setting.Clone();
            _useCamera = camera;
            _autofocusOpt = new AutoFocusOpt(GlobalDevice.CameraAxisDevices.AxisZ);
            _autofocusOpt.ComNo = portName;
            _autofocusOpt.Camera = camera;
            // The previous controller is cleared and disconnected before being replaced;
            // ClearTriggerPos does the same without replacing it.
            if (_controller != null)
            {
                _controller.Clear();
                _controller.DisconnectDriver();
            }
            _controller = new ATFController(_autofocusOpt, 800, setting.ChannelIndex);
            // The controller takes count, step, start position and three speeds from the setting.
            // The edge checks after each run rebuild the sweep window from these same controller
            // values.
            _controller.FocusCnt = setting.FocusCount;
            _controller.FocusStep = setting.AutoFocusStep;
            _controller.InitPos = setting.InitialPos;
            _controller.InitSpeed = setting.InitialSpeed;
            _controller.MoveSpeed = setting.SamplingSpeed;
            _controller.RetSpeed = setting.RetSpeed;
            if (_controller != null)
            {
                // Returns the controller's own result of sending the trigger positions.
                return _controller.SendTriggerPos();
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Releases the current controller but keeps the reference; the next AutoFocus sends again
        /// before running anyway.
        /// </summary>
        public void ClearTriggerPos()
        {
            if (_controller != null)
            {
                _controller.Clear();
                _controller.DisconnectDriver();
            }
        }

        /// <summary>
        /// Single sweep with the selected camera: send, collect frames during Run, compute the
        /// focus Z, move Z there and, unless called from the camera-axis view, publish the result.
        /// Every failure shows a message and returns false.
        /// </summary>
        public bool AutoFocus(bool isCameraAxisViewDoAutoFocus = false)
        {
            try
            {
                // Sending again on each call means every AutoFocus uses the current settings of
                // the selected camera.
                if (!RefreshAutoFocusData())
                {
                    MessageBox.Show("发送触发位置失败,请检查驱动器连接");
                    return false;
                }
                if (_useCamera == null)
                {
                    MessageBox.Show("未发送自动对焦数据,相机为空");
                    return false;
                }
                if (_autoFocusSetting == null)
                {
                    MessageBox.Show("未发送自动对焦数据,数据为空");
                    return false;
                }
                if (_controller == null)
                {
                    MessageBox.Show("未发送自动对焦数据");
                    return false;
                }
                // Frames left from an earlier sweep are disposed before clearing, so their buffers
                // are released and not mixed into this sweep.
                if (_receivedCameraDataList != null && _receivedCameraDataList.Count > 0)
                {
                    foreach (CameraData data in _receivedCameraDataList)
                    {
                        data.Dispose();
                    }
                }
                _receivedCameraDataList.Clear();

                // Removing before adding keeps exactly one subscription even if an earlier run
                // left one attached, so each frame is added only once.
                _useCamera.CameraBufferReceived -= Camera_ImageCameraDataReceivedHandler;
                _useCamera.CameraBufferReceived += Camera_ImageCameraDataReceivedHandler;
                // Frames arrive through the handler while Run executes; the list is read only
                // after Run returns.
                if (_controller.Run())
                {
                    // Fewer frames than FocusCount fails the run; extra frames are passed on as
                    // they are.
                    if (_receivedCameraDataList.Count < _autoFocusSetting.FocusCount)
                    {
                        MessageBox.Show(string.Format("自动对焦图片数量有误，图片数量为：{0}", _receivedCameraDataList.Count));
                        return false;
                    }
                    double z = 0;
                    List<double> SpliceFocusList = null;
                    List<double> SpliceEntropyList = null;
                    // The step divided by 1000 is the frame spacing in Z coordinates, as the edge
                    // checks below show. z and the two score lists receive the results.
                    if (!VisionProcess.Instance.AutoFocusImagesProcess(_receivedCameraDataList.ToArray(), _autoFocusSetting.InitialPos, _autoFocusSetting.AutoFocusStep / 1000F, _autoFocusSetting.Sigma, ref z, ref SpliceFocusList, ref SpliceEntropyList, SafeMotorMotion.MotionInitial.GetIsNeedSaveAutoFocusIamge()))
                    {
                        MessageBox.Show(string.Format("自动对焦图片处理失败"));
                        return false;
                    }
                    else
                    {
                        // Edge warnings only, since the move still happens. For InitPos 1.0,
                        // FocusCnt 30 and FocusStep 10 the sweep ends near 1.0 + 29 × 0.01 = 1.29,
                        // and a z within 0.02 of either end shows a message.
                        if (Math.Abs(z - _controller.InitPos) < _controller.FocusStep / 1000F * 2F)
                        {
                            MessageBox.Show(string.Format("焦点在起始位附近"));
                        }
                        else if (Math.Abs(z - (_controller.InitPos + (_controller.FocusCnt - 1) * (_controller.FocusStep / 1000F))) < _controller.FocusStep / 1000F * 2F)
                        {
                            MessageBox.Show(string.Format("焦点在结束位附近"));
                        }
                    }
                    // Z is moved to the found focus before the result is reported.
                    SafeMotorMotion.SafeAbsoluteMove_Z(z, true, false);
                    if (!isCameraAxisViewDoAutoFocus)
                    {
                        // Without an event aggregator the call returns false even though Z has
                        // already moved.
                        IEventAggregator eventAg = IoC.Get<IEventAggregator>();
                        if (eventAg == null)
                        {
                            return false;
                        }
                        else
                        {
                            eventAg.Publish(new AutoFocus_ResultEvent(z, SpliceFocusList, SpliceEntropyList));
                        }
                    }
                    return true;
                }
                else
                {
                    MessageBox.Show(string.Format("自动对焦运行失败"));
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }
            finally
            {
                // Unsubscribed on every exit path, so the handler no longer sees this camera's
                // frames after the run.
                if (_useCamera != null)
                {
                    _useCamera.CameraBufferReceived -= Camera_ImageCameraDataReceivedHandler;
                }

            }
        }

        /// <summary>
        /// Two-stage search. Coarse windows with the Low camera are placed around its stored stage
        /// focus. Windows with the High camera are then placed from the coarse result plus the
        /// difference between the two cameras' stored focus values. A camera that is not found is
        /// skipped, and the method then still returns true.
        /// </summary>
        public bool AutoFocusAllRange()
        {
            List<double> SpliceFocusList = null;
            List<double> SpliceEntropyList = null;
            // bufZ carries the coarse result into the high stage and is then overwritten by each
            // high sweep.
            double bufZ = 0;
            //对低倍进行全范围对焦
            HardwareDevice lowCameraDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id.Contains("Low"));
            double lowApproxFocus=0;
            try
            {
                if (lowCameraDevice != null)
                {
                    CameraEvent?.Invoke(lowCameraDevice.Camera.Id);
                    // Stored stage focus of the low camera, the reference for placing the coarse
                    // windows.
                    lowApproxFocus = SafeMotorMotion.MotionInitial.GetCameraStageFocus(lowCameraDevice.Camera.Id);
                    string portName_low = "";
                    //设置触发
                    var camera = lowCameraDevice.Camera.Camera;
                    // Starts grabbing on the low camera so it delivers frames during the sweeps.
                    camera.StartGrabbing();
                    //开始自动对焦
                    AutoFocusConfig setting = new AutoFocusConfig();
                    SafeMotorMotion.MotionInitial.RefreshAutoFocusData(ref portName_low, ref setting, lowCameraDevice.Camera.Id, Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EAutoFocusMode.Single, true);
                    // Width of one window in Z coordinates, FocusCount × step / 1000.
                    var FocusRange = setting.FocusCount * setting.AutoFocusStep / 1000F;
                    // Number of windows for a span of 0.9. With FocusRange 0.5, 0.9 / 0.5 = 1.8
                    // gives 1 + 1 = 2, and the non-zero remainder 0.4 raises it to 3.
                    int AutoFocusCount = (int)(0.9 / FocusRange)+1;
                    if (0.9 % FocusRange != 0)
                    {
                        AutoFocusCount++;
                    }
                    if(AutoFocusCount==0)
                    {
                        AutoFocusCount = 1;
                    }
                    // Window cnt starts at lowApproxFocus − 1 − FocusRange/2 + cnt × FocusRange.
                    // With FocusRange 0.5 the three starts are lowApproxFocus − 1.25, − 0.75 and −
                    // 0.25, so the windows climb one width at a time.
                    for (int cnt = 0; cnt < AutoFocusCount; cnt++)
                    {
                        //开始自动对焦
                        setting.InitialPos = lowApproxFocus - 1F - FocusRange / 2F + FocusRange * cnt;
                        // Each window needs a new send, which replaces the controller and stores
                        // the changed InitialPos.
                        if (!SendTriggerPos(portName_low, camera, setting))
                        {
                            MessageBox.Show("发送触发位置失败,请检查驱动器连接");
                            return false;
                        }
                        if (_useCamera == null)
                        {
                            MessageBox.Show("未发送自动对焦数据,相机为空");
                            return false;
                        }
                        if (_autoFocusSetting == null)
                        {
                            MessageBox.Show("未发送自动对焦数据,数据为空");
                            return false;
                        }
                        if (_controller == null)
                        {
                            MessageBox.Show("未发送自动对焦数据");
                            return false;
                        }
                        if (_receivedCameraDataList != null && _receivedCameraDataList.Count > 0)
                        {
                            foreach (CameraData data in _receivedCameraDataList)
                            {
                                data.Dispose();
                            }
                        }
                        _receivedCameraDataList.Clear();
                        _useCamera.CameraBufferReceived -= Camera_ImageCameraDataReceivedHandler;
                        _useCamera.CameraBufferReceived += Camera_ImageCameraDataReceivedHandler;
                        if (_controller.Run())
                        {
                            if (_receivedCameraDataList.Count < _autoFocusSetting.FocusCount)
                            {
                                MessageBox.Show(string.Format("自动对焦图片数量有误，图片数量为：{0}", _receivedCameraDataList.Count));
                                return false;
                            }
                            if (!VisionProcess.Instance.AutoFocusImagesProcess(_receivedCameraDataList.ToArray(), _autoFocusSetting.InitialPos, _autoFocusSetting.AutoFocusStep / 1000F, _autoFocusSetting.Sigma, ref bufZ, ref SpliceFocusList, ref SpliceEntropyList, SafeMotorMotion.MotionInitial.GetIsNeedSaveAutoFocusIamge()))
                            {
                                MessageBox.Show(string.Format("自动对焦图片处理失败"));
                                return false;
                            }
                            // Every coarse sweep publishes its result, including sweeps that then
                            // move on to the next window.
                            IEventAggregator eventAg = IoC.Get<IEventAggregator>();
                            if (eventAg == null)
                            {
                            }
                            else
                            {
                                eventAg.Publish(new AutoFocus_ResultEvent(bufZ, SpliceFocusList, SpliceEntropyList));
                            }
                            // A peak within two steps of the window's end moves on to the next,
                            // higher window. A peak near the start, or away from both edges, ends
                            // the coarse stage with bufZ as the coarse focus.
                            if (Math.Abs(bufZ - _controller.InitPos) < _controller.FocusStep / 1000F * 2F)
                            {
                                break;
                            }
                            else if (Math.Abs(bufZ - (_controller.InitPos + (_controller.FocusCnt - 1) * (_controller.FocusStep / 1000F))) < _controller.FocusStep / 1000F * 2F)
                            {
                                //循环调用自动对焦时，不提示，以防提示窗口弹出过多
                            }
                            else
                            {
                                break;
                            }
                            // Reached only when the peak is at the end edge; on the last window
                            // that means no focus was found.
                            if (cnt == AutoFocusCount - 1)
                            {
                                MessageBox.Show(string.Format("自动对焦运行结束,未找到焦点"));
                                return false;
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format("自动对焦运行失败"));
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }
            finally
            {
                if (_useCamera != null)
                {
                    _useCamera.CameraBufferReceived -= Camera_ImageCameraDataReceivedHandler;
                }

            }
            //对高倍进行对焦
            HardwareDevice highCameraDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id.Contains("High"));
            // The high stage also runs when no Low camera exists. bufZ and lowApproxFocus are then
            // still 0, so the window is placed from the high camera's stored focus alone.
            try
            {
                if (highCameraDevice != null)
                {
                    CameraEvent?.Invoke(highCameraDevice.Camera.Id);
                    string portName_high = "";
                    //设置触发
                    var camera = highCameraDevice.Camera.Camera;
                    camera.StartGrabbing();
                    //开始自动对焦
                    AutoFocusConfig setting = new AutoFocusConfig();
                    SafeMotorMotion.MotionInitial.RefreshAutoFocusData(ref portName_high, ref setting, highCameraDevice.Camera.Id, Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EAutoFocusMode.Single, true);
                    double HighApproxFocus = SafeMotorMotion.MotionInitial.GetCameraStageFocus(highCameraDevice.Camera.Id);
                    // Adds the difference between the cameras' stored focus values to the coarse
                    // result. For low stored 5.0, high stored 5.3 and coarse bufZ 5.1, the high
                    // window is placed around 5.4.
                    double currentFocusOffset = HighApproxFocus - lowApproxFocus;
                    double lowFocusZ = bufZ + currentFocusOffset;
                    double focusRange = setting.FocusCount * setting.AutoFocusStep / 1000F;
                    // The window starts half its width below that point.
                    setting.InitialPos = lowFocusZ - focusRange / 2F;
                    //开始自动对焦
                    if (!SendTriggerPos(portName_high, camera, setting))
                    {
                        MessageBox.Show("发送触发位置失败,请检查驱动器连接");
                        return false;
                    }
                    if (_useCamera == null)
                    {
                        MessageBox.Show("未发送自动对焦数据,相机为空");
                        return false;
                    }
                    if (_autoFocusSetting == null)
                    {
                        MessageBox.Show("未发送自动对焦数据,数据为空");
                        return false;
                    }
                    if (_controller == null)
                    {
                        MessageBox.Show("未发送自动对焦数据");
                        return false;
                    }
                    // Subscribed once before the loop: later sends keep the same camera, and the
                    // handler always reads whichever option object is current.
                    _useCamera.CameraBufferReceived -= Camera_ImageCameraDataReceivedHandler;
                    _useCamera.CameraBufferReceived += Camera_ImageCameraDataReceivedHandler;
                    // Keeps re-sweeping until the peak lands away from both edges, for at most
                    // ten sweeps, as the other searches of the page allow ten tries.
                    int highFocusTimes = 10;
                    while (true)
                    {
                        if (_receivedCameraDataList != null && _receivedCameraDataList.Count > 0)
                        {
                            foreach (CameraData data in _receivedCameraDataList)
                            {
                                data.Dispose();
                            }
                        }
                        _receivedCameraDataList.Clear();
                        if (_controller.Run())
                        {
                            if (_receivedCameraDataList.Count < _autoFocusSetting.FocusCount)
                            {
                                MessageBox.Show(string.Format("自动对焦图片数量有误，图片数量为：{0}", _receivedCameraDataList.Count));
                                return false;
                            }
                            List<double> highSpliceFocusList = null;
                            List<double> highSpliceEntropyList = null;
                            if (!VisionProcess.Instance.AutoFocusImagesProcess(_receivedCameraDataList.ToArray(), _autoFocusSetting.InitialPos, _autoFocusSetting.AutoFocusStep / 1000F, _autoFocusSetting.Sigma, ref bufZ, ref highSpliceFocusList, ref highSpliceEntropyList, SafeMotorMotion.MotionInitial.GetIsNeedSaveAutoFocusIamge()))
                            {
                                MessageBox.Show(string.Format("自动对焦图片处理失败"));
                                return false;
                            }
                            // High-stage edges use a one-step margin. A peak at the start shifts
                            // the window down by FocusCnt / 2 steps, and a peak at the end shifts
                            // it up. With FocusCnt 20 and FocusStep 10 that is 20 / 2 × 0.01 =
                            // 0.1, and the resend makes the next pass run the new window.
                            if (Math.Abs(bufZ - _controller.InitPos) < _controller.FocusStep / 1000F)
                            {
                                setting.InitialPos = _controller.InitPos - _controller.FocusCnt / 2 * (_controller.FocusStep / 1000F);
                                if (!SendTriggerPos(portName_high, camera, setting))
                                {
                                    MessageBox.Show("发送触发位置失败,请检查驱动器连接");
                                    return false;
                                }
                            }
                            else if (Math.Abs(bufZ - (_controller.InitPos + (_controller.FocusCnt - 1) * (_controller.FocusStep / 1000F))) < _controller.FocusStep / 1000F)
                            {
                                setting.InitialPos = _controller.InitPos + _controller.FocusCnt / 2 * (_controller.FocusStep / 1000F);
                                if (!SendTriggerPos(portName_high, camera, setting))
                                {
                                    MessageBox.Show("发送触发位置失败,请检查驱动器连接");
                                    return false;
                                }
                            }
                            else
                            {
                                // Only a peak away from both edges moves Z, publishes the result
                                // and ends the search.
                                SafeMotorMotion.SafeAbsoluteMove_Z(bufZ, true, false);
                                IEventAggregator eventAg = IoC.Get<IEventAggregator>();
                                if (eventAg == null)
                                {
                                }
                                else
                                {
                                    eventAg.Publish(new AutoFocus_ResultEvent(bufZ, highSpliceFocusList, highSpliceEntropyList));
                                }
                                break;
                            }
                            // Reached only when the window was shifted. A peak still at an edge
                            // after the last sweep means no focus was found.
                            highFocusTimes--;
                            if (highFocusTimes == 0)
                            {
                                MessageBox.Show(string.Format("自动对焦运行结束,未找到焦点"));
                                return false;
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format("自动对焦运行失败"));
                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return false;
            }
            finally
            {
                if (_useCamera != null)
                {
                    _useCamera.CameraBufferReceived -= Camera_ImageCameraDataReceivedHandler;
                }

            }
            // Reached after the high stage settles, or when no camera whose Id contains High
            // exists.
            return true;
        }

        /// <summary>
        /// 相机对象采图后处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Camera_ImageCameraDataReceivedHandler(object sender, CameraBufferReceivedEventArgs args)
        {
            try
            {
                // Runs for each buffer the camera delivers. A frame is kept only while the current
                // option object's IsFocusing is true, and is otherwise disposed at once. Kept
                // frames stay in the list until the next sweep disposes them.
                if (_autofocusOpt.IsFocusing == true)
                {
                    _receivedCameraDataList.Add(args.CameraData);
                }
                else
                {
                    args.CameraData.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown here instead of leaving the event handler.
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }
    }
}
