/*
 * Runs a multi-step wafer calibration wizard. The constructor reads the step configuration and
 * turns each enabled, known step into a StepFrameItem. Each item's header is the step's show name
 * and its content is a new view. The class subscribes to motion-status and multi-size street
 * toggle events and handles both on the dispatcher captured at construction. CurrentStepIndex and
 * CompleteChanged share the channel-select step: moving to an earlier step resets the chosen
 * channel to the first one, and completing a pass returns to that step with the next channel until
 * the recipe's channel count is reached.
 */
using ZallavoControl.Controls;
using ZallavoControl.Data;
using ZallavoFramework.Core.Interfaces;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.View;
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.Controls.UIControl.ViewModel;
using Stylet;
using System;
using System.Collections.Generic;
using System.Windows;
using MwFramework.Device;
using System.Windows.Threading;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.Event;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class WaferCalibrationTailViewModel : BaseViewModel,
        IHandle<MotionStatusEvent>,
        IHandle<IsMutiSizeCutValueChangeEvent>
    {
        /// <summary>
        /// Captured in the constructor, so the instance must be created on the UI thread. Both
        /// handlers use Invoke, which blocks the publishing thread until the UI update has run.
        /// </summary>
        private Dispatcher _currentDispatcher;

        private bool _needVerify = false;
        public bool NeedVerify
        {
            get { return _needVerify; }
            set
            {
                _needVerify = value;
                RaisePropertyChanged("NeedVerify");
            }
        }

        private bool _canNextStep = true;
        /// <summary>
        /// 下一步
        /// </summary>
        public bool CanNextStep
        {
            get { return _canNextStep; }
            set
            {
                _canNextStep = value;
                RaisePropertyChanged("CanNextStep");
            }
        }

        private int _currentStepIndex = 0;
        /// <summary>
        /// 当前步骤
        /// </summary>
        public int CurrentStepIndex
        {
            get { return _currentStepIndex; }
            set
            {
                // The channel-select step is located by matching each header against the
                // configured show name. The loop does not break, so if headers repeat, the last
                // match wins.
                var selectItem = StepConfigManager.Instance.GetStepItem("CH选择");
                if (selectItem != null)
                {
                    int ChIndex = -1;
                    for (int i = 0; i < StepList.Count; i++)
                    {
                        if (StepList[i].Header.ToString() == selectItem.ShowName)
                        {
                            ChIndex = i;
                        }
                    }
                    if (ChIndex != -1)
                    {
                        // Example: if the channel-select step sits at index 4 and the user moves
                        // to index 2, the selection falls back to ChannelCalibrationList[0], so
                        // the next channel pass starts again from the first channel. Moving to
                        // index 4 or beyond keeps the current selection. The reset happens before
                        // the new index is stored and announced.
                        if (value < ChIndex)
                        {
                            if (WaferChannelCalibrationParameter.ChannelCalibrationList.Count > 0)
                            {
                                WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter = WaferChannelCalibrationParameter.ChannelCalibrationList[0];
                            }
                        }
                    }
                }
                _currentStepIndex = value;
                RaisePropertyChanged("CurrentStepIndex");
            }
        }

        /// <summary>
        /// The constructor fills this list in place. Because it is a plain List, adding items
        /// raises no change notification; only replacing the whole list does.
        /// </summary>
        private List<StepFrameItem> _stepList = new List<StepFrameItem>();
        /// <summary>
        /// 步骤标题集合
        /// </summary>
        public List<StepFrameItem> StepList
        {
            get { return _stepList; }
            set
            {
                _stepList = value;
                RaisePropertyChanged("StepList");
            }
        }

        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter;
        /// <summary>
        /// 标定参数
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

        #region 运动状态

        /// <summary>
        /// IsInStillness on this object is kept current by the MotionStatusEvent handler.
        /// </summary>
        private MotionStatus _motionStatus = new MotionStatus();
        public MotionStatus MotionStatus
        {
            get { return _motionStatus; }
            set
            {
                _motionStatus = value;
                RaisePropertyChanged("MotionStatus");
            }
        }

        #endregion

        #region Handle
        /// <summary>
        /// 运动状态
        /// </summary>
        /// <param name="message"></param>
        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(new Action(() => {
                // A started motion means the stage is not still, so the flag is the inverse of
                // IsStart.
                MotionStatus.IsInStillness = !message.IsStart;
            }));
        }

        /// <summary>
        /// 多尺寸切割道标定显示切换
        /// </summary>
        /// <param name="message"></param>
        public void Handle(IsMutiSizeCutValueChangeEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (StepList.Count > 0)
                    {
                        // This matches any header that contains the street-calibration text.
                        // Headers come from ShowName rather than Name, so a step is found only if
                        // its show name includes that text. When nothing matches, Find returns
                        // null, and the exception from reading Content is absorbed by the catch
                        // below, leaving the views as they were.
                        object content = StepList.Find(w => w.Header.ToString().Contains("切割道标定")).Content;
                        if (content != null)
                        {
                            StreetCaliView view = content as StreetCaliView;
                            if (view != null)
                            {
                                if (message.Value)
                                {
                                    view.tabMutiSizeCalibrationView.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    // Hidden keeps the tab's layout space, whereas Collapsed would
                                    // remove it.
                                    view.tabMutiSizeCalibrationView.Visibility = Visibility.Hidden;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }));
        }
        #endregion

        public WaferCalibrationTailViewModel()
        {
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

            IEventAggregator eventAggregator = IoC.Get<IEventAggregator>();
            // Unsubscribing first keeps this instance to a single registration with the
            // aggregator.
            eventAggregator.Unsubscribe(this);
            eventAggregator.Subscribe(this);

            StepList.Clear();
            // Steps appear in configuration order. Entries with IsDo false, or whose Name matches
            // no case below, are skipped. The indices used by CurrentStepIndex and CompleteChanged
            // therefore refer to this filtered list, not to the configuration list.
            for (int i = 0; i < StepConfigManager.Instance.StepConfigItem.StepItemList.Count; i++)
            {
                var stepItem = StepConfigManager.Instance.StepConfigItem.StepItemList[i];
                if (stepItem.IsDo)
                {
                    switch (stepItem.Name)
                    {
                        case "厚度测量":
                            StepFrameItem thicknessItem = new StepFrameItem();
                            // Headers use ShowName, which is the value the channel-select lookups
                            // compare against.
                            thicknessItem.Header = stepItem.ShowName;
                            thicknessItem.Content = new ThicknessMeassure();
                            StepList.Add(thicknessItem);
                            break;
                        case "边缘识别":
                            StepFrameItem edgeItem = new StepFrameItem();
                            edgeItem.Header = stepItem.ShowName;
                            edgeItem.Content = new WaferEdgeInspectionView();
                            StepList.Add(edgeItem);
                            break;
                        case "手动拉直":
                            StepFrameItem manualAngleItem = new StepFrameItem();
                            manualAngleItem.Header = stepItem.ShowName;
                            ManualAngleAdjust_Cali manualAngleAdjust_Cali = new ManualAngleAdjust_Cali();
                            // Among the views built here, only the manual straightening view is
                            // created with IsInRecipe set to true.
                            manualAngleAdjust_Cali.IsInRecipe = true;
                            manualAngleItem.Content = manualAngleAdjust_Cali;
                            StepList.Add(manualAngleItem);
                            break;
                        case "低倍角度":
                            StepFrameItem lowAngleItem = new StepFrameItem();
                            lowAngleItem.Header = stepItem.ShowName;
                            lowAngleItem.Content = new LowAngleAdjust_Cali();
                            StepList.Add(lowAngleItem);
                            break;
                        case "CH选择":
                            StepFrameItem channelSelectItem = new StepFrameItem();
                            channelSelectItem.Header = stepItem.ShowName;
                            channelSelectItem.Content = new ChannelSelect_Cali();
                            StepList.Add(channelSelectItem);
                            break;
                        case "步进初步标定":
                            StepFrameItem stepCaliItem = new StepFrameItem();
                            stepCaliItem.Header = stepItem.ShowName;
                            stepCaliItem.Content = new WaferStepCali_Cali();
                            StepList.Add(stepCaliItem);
                            break;
                        case "高倍角度":
                            StepFrameItem highAngleItem = new StepFrameItem();
                            highAngleItem.Header = stepItem.ShowName;
                            highAngleItem.Content = new HighAngleAdjust_Cali();
                            StepList.Add(highAngleItem);
                            break;
                        case "步进补偿":
                            StepFrameItem stepOffsetItem = new StepFrameItem();
                            stepOffsetItem.Header = stepItem.ShowName;
                            stepOffsetItem.Content = new WaferStepOffetCali_Cali();
                            StepList.Add(stepOffsetItem);
                            break;
                        case "切割道标定":
                            StepFrameItem streetCaliItem = new StepFrameItem();
                            streetCaliItem.Header = stepItem.ShowName;
                            streetCaliItem.Content = new StreetCaliView();
                            StepList.Add(streetCaliItem);
                            break;
                    }
                }
            }
        }





        /// <summary>
        /// 步骤校准完成
        /// </summary>
        /// <param name="obj"></param>
        public void CompleteChanged(object obj, FunctionEventArgs<object> e)
        {
            // The channel type's numeric value is used as the position of the current channel in
            // ChannelCalibrationList. This only works if the enum order matches the list order.
            int index = (int)WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;
           IParamList paramlist = IoC.Get<IParameterManager>() as IParamList;
            // This fetches the WaferInfoParameter of the currently open recipe. It is null when
            // there is no such parameter, which leads to the plain finish message at the end.
            IRecipeProcessParameter recipeProcessParameter = paramlist.GetRecipeOpenParameter<WaferInfoParameter>();
            WaferInfoParameter waferInfoParameter = (WaferInfoParameter)recipeProcessParameter?.Parameter;
            if (waferInfoParameter!=null)
            {
                // Example: with ChannelNum 2 and channel 0 just completed, 0 < 1, so the wizard
                // returns to channel select with channel 1. When channel 1 completes, 1 < 1 fails
                // and the teach is finished.
                if (index< waferInfoParameter.ChannelNum - 1)
                {
                    // A missing "CH选择" config item matches no step, so the wizard finishes below.
                    var selectItem = StepConfigManager.Instance.GetStepItem("CH选择");
                    int ChIndex = 0;
                    StepFrameItem selectStepFrameItem = null;
                    for (int i = 0; i < StepList.Count; i++)
                    {
                        if (StepList[i].Header.ToString() == selectItem?.ShowName)
                        {
                            ChIndex = i;
                            selectStepFrameItem = StepList[i];
                        }
                    }
                    if (selectStepFrameItem!=null)
                    {
                        // Because the value equals ChIndex, the setter's reset to the first
                        // channel does not fire. The selection is then advanced to the next
                        // channel on the following line.
                        CurrentStepIndex = ChIndex;
                        WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter =  WaferChannelCalibrationParameter.ChannelCalibrationList[index + 1];
                    }
                    else
                    {
                        // No channel-select step is in the wizard, so it ends here without
                        // publishing the finish event.
                        ZallavoControl.Controls.MessageBox.Show("finish", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    }
                }
                else
                {
                    ZallavoControl.Controls.MessageBox.Show("finish", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    IEventAggregator eventAggregator = IoC.Get<IEventAggregator>();
                    // Only this branch, reached after the last channel, tells listeners that a new
                    // teach has finished.
                    eventAggregator?.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.NewTeachFinish));
                }
            }
            else
            {
                // Without a WaferInfoParameter in the open recipe, the channel count is unknown,
                // so only the finish message is shown.
                ZallavoControl.Controls.MessageBox.Show("finish", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            }

        }
    }
}
