/*
 * Page view model for wafer calibration, marked [Singleton]. It captures the dispatcher of the
 * thread that builds it and registers with the global event aggregator. It handles reset and
 * channel-refresh messages by running updates on that dispatcher against the tail sub-view-model
 * reached through Service. UI actions are forwarded to the camera-axis and tail sub-view-models. A
 * failed camera move is logged and shown as an error box instead of propagating.
 */
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using ZallaVoGeneralLog.Extension;
using ZallavoControl.Controls;
using ZallavoControl.Data;
using ZallavoFramework.Core.Attributes;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Interfaces;
using MwFramework.ManagerService;
using Stylet;
using System;
using System.Windows;
using System.Windows.Threading;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.MyPage.ViewModel

{
    /// <summary>
    /// 晶圆校准界面的视图模型
    /// </summary>
    [Singleton]
    public class WaferCalibrationViewModel : ViewModelBase, IPage, IHandle<WaferTeachResetEvent>, IHandle<RefreshCurrentWaferChannelEvent>
    {
        /// <summary>
        /// Dispatcher of the constructing thread; both handlers run their updates through it so
        /// that bound properties change on that thread.
        /// </summary>
        Dispatcher _currentDispatcher = null;
        public WaferCalibrationViewModel()
        {
            // This is captured before subscribing, so it is already set when the first message can
            // arrive.
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            IEventAggregator globalEvent = IoC.Get<IEventAggregator>();
            // Any earlier registration of this instance is removed before it subscribes again.
            globalEvent.Unsubscribe(this);
            globalEvent.Subscribe(this);
        }
        #region 界面属性

        /// <summary>
        /// 界面名称
        /// </summary>
        private string _name = "WaferCalibration";

        /// <summary>
        /// 界面名称
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // No change notification is raised here, unlike the Service setter.
                _name = value;
            }
        }

        /// <summary>
        /// Created with the page; the handlers and actions below reach the camera-axis and tail
        /// sub-view-models through it.
        /// </summary>
        private WaferCalibrationPanelViewModel _service = new WaferCalibrationPanelViewModel();

        public WaferCalibrationPanelViewModel Service
        {
            get
            {
                return _service;
            }

            set
            {
                _service = value;
                // Raising the notification lets bindings follow a replaced panel view model.
                RaisePropertyChanged(nameof(Service));
            }
        }
        #endregion

        #region 界面事件

        /// <summary>
        /// 相机搜索区域改变事件操作
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        public void CompleteChanged(object obj, FunctionEventArgs<object> e)
        {
            // Passes the call through unchanged to the tail view model.
            Service.WaferCalibrationTailViewModelSevice.CompleteChanged(obj, e);
        }

        public void Handle(WaferTeachResetEvent message)
        {
            // Invoke runs synchronously on the captured dispatcher, so the publishing thread waits
            // until the update is done.
            _currentDispatcher.Invoke(() =>
            {
                Service.WaferCalibrationTailViewModelSevice.CurrentStepIndex = message.Index;
                // Index 0 requires ChannelCalibrationList to hold at least one channel; after a
                // reset, the first channel becomes the selection.
                Service.WaferCalibrationTailViewModelSevice.WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter = Service.WaferCalibrationTailViewModelSevice.WaferChannelCalibrationParameter.ChannelCalibrationList[0];
            });
        }

        /// <summary>
        /// 刷新当前选中的晶圆通道
        /// </summary>
        /// <param name="message"></param>
        public void Handle(RefreshCurrentWaferChannelEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                // If no channel has the message's type, Find yields null and the selection is set
                // to null.
                Service.WaferCalibrationTailViewModelSevice.WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter = Service.WaferCalibrationTailViewModelSevice.WaferChannelCalibrationParameter.ChannelCalibrationList.Find(w => w.ChannelType == message.CurrentWaferChannel);
            });
        }

        /// <summary>
        /// 移动相机至对中位置
        /// </summary>
        public void MovePosAction()
        {
            try
            {
                // Any exception from the move is logged with its full text and shown as an alarm
                // box, so it never reaches the caller.
                _service.CameraAxisViewModelSevice.MovePosAction();
            }
            catch (Exception ex)
            {
                //记录日志
                ex.ToString().LogInfoWrite("SemiFramework");

                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
