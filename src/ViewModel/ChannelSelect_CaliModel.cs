/*
 * Shows a selected channel's stored angle and the turn axis's command position, and rotates that
 * axis to the channel's angle on command. The angle is found in CuttingDataManager's channel list
 * by the ChannelType of the shared calibration parameter's selected entry. The same lookup runs on
 * load, on each ChannelSelectedChangedEvent and before each move. LoadedCommand must run while the
 * view is visible to subscribe this instance to the event aggregator, so channel changes are
 * handled only after that. TurnToChannel moves on a worker task and returns to the captured
 * dispatcher to refresh TurnPosition and re-enable the controls.
 */
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallaVoGeneralLog.Extension;
using ZallavoControl.Controls;
using ZallavoFramework.Core;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using MwFramework.ManagerService;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Stylet;
using MwFramework.Controls.UIControl.ViewModel;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// 花的选择和矫正画面
    /// </summary>
    public class ChannelSelect_CaliModel : BaseViewModel, IHandle<ChannelSelectedChangedEvent>
    {  
        /// <summary>
        /// The constructor and LoadedCommand replace this with
        /// WaferChannelCalibrationParameter.Instance, so after construction the view reads the
        /// shared instance rather than this initial object.
        /// </summary>
        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter = new WaferChannelCalibrationParameter();

        #region ParameterPropertyBindings
        /// <summary>
        /// Read from GetCmdPosition only after load, after a channel change and after each move, so
        /// it does not track the axis while it is moving.
        /// </summary>
        private double _turnPosition = 0;
        public double TurnPosition
        {
            get { return _turnPosition; }
            set
            {
                _turnPosition = value;
                RaisePropertyChanged("TurnPosition");
            }
        }

        /// <summary>
        /// Taken from the cutting data for the selected channel type, and left unchanged when no
        /// channel matches.
        /// </summary>
        private double _channelAngle = 0;
        public double ChannelAngle
        {
            get { return _channelAngle; }
            set
            {
                _channelAngle = value;
                RaisePropertyChanged("ChannelAngle");
            }
        }

        /// <summary>
        /// Cleared while a move runs and set again in the dispatcher callback in finally, so the
        /// selector and button cannot start a second move or change the channel during a move.
        /// </summary>
        private bool _cmbChangedEnable = true;
        public bool CmbChangedEnable
        {
            get { return _cmbChangedEnable; }
            set
            {
                _cmbChangedEnable = value;
                RaisePropertyChanged("CmbChangedEnable");
            }
        }

        private bool _btnChangedEnable = true;
        public bool BtnChangedEnable
        {
            get { return _btnChangedEnable; }
            set
            {
                _btnChangedEnable = value;
                RaisePropertyChanged("BtnChangedEnable");
            }
        }

        /// <summary>
        /// 晶圆参数校准类
        /// </summary>
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter
        {
            get { return _waferChannelCalibrationParameter; }
            set
            {
                _waferChannelCalibrationParameter = value;
                RaisePropertyChanged("WaferChannelCalibrationParameter");
            }
        }
        #endregion ParameterPropertyBindings

        #region ICommand
        public ICommand TurnToChannelCommand { get; set; }
        #endregion ICommand

        IParamList _paramList;
        Dispatcher _currentDispatcher;
        public ChannelSelect_CaliModel()
        {
            // Captured at construction so the worker task and the event handler can marshal
            // property updates back to this thread; constructing the view model off the UI thread
            // would capture a different dispatcher.
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            TurnToChannelCommand = new DelegateCommand(TurnToChannel);
            _paramList = IoC.Get<IParameterManager>() as IParamList;
            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;
        }
        #region Method
        /// <summary>
        /// 转到框线和晶圆的预定角度
        /// </summary>
        private void TurnToChannel(object obj)
        {
            // Both flags drop on the calling thread before the task starts, so a second click is
            // blocked from the moment the first is accepted.
            CmbChangedEnable = false;
            BtnChangedEnable = false;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    IEventAggregator aggregator = IoC.Get<IEventAggregator>();
                    // The finally block publishes the opposite pair (false, true) whether the move
                    // succeeds or throws, so this start notice is followed by an end notice.
                    if (aggregator != null)
                        aggregator.Publish(new MotionStatusEvent(true, false));

                    // If no channel matches, Find returns null, the property access throws, and
                    // control goes to the catch without any move.
                    double chAngle = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == _waferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType).ChannelAngle;

                    //移动花
                    if (GlobalDevice.CameraAxisDevices != null && GlobalDevice.CameraAxisDevices.AxisTurn != null)
                    {
                        // The move is made only when the camera axis group and its turn axis
                        // exist; otherwise the task ends and finally just refreshes the position
                        // and re-enables the controls.
                        DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_Turn(chAngle, true, true);
                    }
                }
                catch (Exception e)
                {
                    // The full exception text goes to the log, and a modal box shows only the
                    // message; the box is shown from the worker task, not through the dispatcher.
                    e.ToString().LogInfoWrite("SemiFramework");
                    MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    // 回到主线程更新主界面值
                    _currentDispatcher.Invoke(new Action(() =>
                    {
                        // Invoke runs synchronously on the UI thread, so the new position and
                        // re-enabled controls are in place before the end-of-motion event below is
                        // published.
                        if (GlobalDevice.CameraAxisDevices != null && GlobalDevice.CameraAxisDevices.AxisTurn != null)
                        {
                            TurnPosition = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                        }

                        CmbChangedEnable = true;
                        BtnChangedEnable = true;
                    }));

                    IEventAggregator aggregator = IoC.Get<IEventAggregator>();
                    if (aggregator != null)
                        aggregator.Publish(new MotionStatusEvent(false, true));
                }
            });
        }

        /// <summary>
        /// 加载完成时触发的事件
        /// </summary>
        /// <param name="sender">触发对象</param>
        /// <param name="e">触发参数</param>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // The direct cast throws if sender is not a UserControl, and the catch below
                // reports that.
                System.Windows.Controls.UserControl senderUC = (System.Windows.Controls.UserControl)sender;
                if (senderUC == null)
                    return;
                // A call for a hidden view does nothing, leaving the subscription and the
                // displayed values as they were.
                if (senderUC.IsVisible)
                {
                    IEventAggregator aggregator = IoC.Get<IEventAggregator>();
                    // Unsubscribing first and then subscribing leaves one subscription for this
                    // instance, however many times the view is loaded.
                    aggregator.Unsubscribe(this);
                    aggregator.Subscribe(this);

                    if (GlobalDevice.CameraAxisDevices != null)
                    {
                        // Clears any shapes held by the camera axis devices each time the view
                        // appears.
                        GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    }
                    // Re-reading Instance picks up a replaced shared parameter object and raises
                    // change notification for its bindings.
                    WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

                    var chData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType);
                    if (chData != null)
                    {
                        ChannelAngle = chData.ChannelAngle;
                    }

                    if (GlobalDevice.CameraAxisDevices != null && GlobalDevice.CameraAxisDevices.AxisTurn != null)
                    {
                        TurnPosition = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString().LogInfoWrite("SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion Method

        #region IHandle
        /// <summary>
        /// May be called off the UI thread, so all updates go through the captured dispatcher. The
        /// message itself is not read; the selected channel comes from the shared parameter.
        /// </summary>
        public void Handle(ChannelSelectedChangedEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                var chData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType);
                if (chData != null)
                {
                    ChannelAngle = chData.ChannelAngle;
                }

                if (GlobalDevice.CameraAxisDevices != null && GlobalDevice.CameraAxisDevices.AxisTurn != null)
                {
                    TurnPosition = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                }
            }));
        }
        #endregion IHandle
    }
}
