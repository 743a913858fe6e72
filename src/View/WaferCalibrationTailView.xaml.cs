/*
 * Builds the list of calibration steps that this view shows, reading the step configuration once,
 * when the view is constructed. The constructor goes through
 * StepConfigManager.Instance.StepConfigItem.StepItemList in list order and skips every entry whose
 * IsDo is false. For each remaining entry whose Name matches a known step, it wraps a new step
 * control in a StepFrameItem, using the entry's ShowName as the header, and adds it to
 * stepContainer. Because the list is read only here, later changes to the configuration are not
 * reflected until a new instance is built.
 */
using ZallavoControl.Controls;
using ZallavoFramework.Core.Attributes;
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.Controls.UIControl.ViewModel;
using System.Windows.Controls;

namespace Zallavo.SemiFramework.WaferCalibration.View
{
    /// <summary>
    /// WaferCalibrationTailView.xaml 的交互逻辑
    /// </summary>
    [Singleton]
    public partial class WaferCalibrationTailView : UserControl
    {
        public WaferCalibrationTailView()
        {
            InitializeComponent();
            // Removes any items declared in the XAML, so the container holds only the steps that
            // come from the configuration.
            this.stepContainer.Items.Clear();
            // The index loop keeps the configuration order, so the frames appear in the same order
            // as StepItemList.
            for (int i = 0; i < StepConfigManager.Instance.StepConfigItem.StepItemList.Count; i++)
            {
                StepItem configItem = StepConfigManager.Instance.StepConfigItem.StepItemList[i];
                // Steps that are switched off get no frame at all; they are not shown disabled.
                if (configItem.IsDo == false)
                { continue; }
                // The match is on Name, an exact string compare, while the header uses ShowName,
                // so the displayed text can differ from the matching key.
                switch (configItem.Name)
                {
                    case "厚度测量":
                        var thickness = new StepFrameItem();
                        thickness.Header = configItem.ShowName;
                        thickness.Content = new ThicknessMeassure();
                        this.stepContainer.Items.Add(thickness);
                        break;
                    case "边缘识别":
                        var waferedgeinspectionview = new StepFrameItem();
                        waferedgeinspectionview.Header = configItem.ShowName;
                        waferedgeinspectionview.Content = new WaferEdgeInspectionView();
                        this.stepContainer.Items.Add(waferedgeinspectionview);
                        break;
                    case "手动拉直":
                        var manualangle = new StepFrameItem();
                        manualangle.Header = configItem.ShowName;
                        // This is the only step whose content gets a property set here; the manual
                        // angle control is created with IsInRecipe set to true.
                        manualangle.Content = new ManualAngleAdjust_Cali() { IsInRecipe = true };
                        this.stepContainer.Items.Add(manualangle);
                        break;
                    case "低倍角度":
                        var lowAngleView = new StepFrameItem();
                        lowAngleView.Header = configItem.ShowName;
                        lowAngleView.Content = new LowAngleAdjust_Cali();
                        this.stepContainer.Items.Add(lowAngleView);
                        break;
                    case "CH选择":
                        var channelselectView = new StepFrameItem();
                        channelselectView.Header = configItem.ShowName;
                        channelselectView.Content = new ChannelSelect_Cali();
                        this.stepContainer.Items.Add(channelselectView);
                        break;
                    case "步进初步标定":
                        var waferstepbase_cali = new StepFrameItem();
                        waferstepbase_cali.Header = configItem.ShowName;
                        waferstepbase_cali.Content = new WaferStepCali_Cali();
                        this.stepContainer.Items.Add(waferstepbase_cali);
                        break;
                    case "高倍角度":
                        var highAngleView = new StepFrameItem();
                        highAngleView.Header = configItem.ShowName;
                        highAngleView.Content = new HighAngleAdjust_Cali();
                        this.stepContainer.Items.Add(highAngleView);
                        break;
                    case "步进补偿":
                        var waferstepoffsetcali = new StepFrameItem();
                        waferstepoffsetcali.Header = configItem.ShowName;
                        waferstepoffsetcali.Content = new WaferStepOffetCali_Cali();
                        this.stepContainer.Items.Add(waferstepoffsetcali);
                        break;
                    case "切割道标定":
                        var streetView = new StepFrameItem();
                        streetView.Header = configItem.ShowName;
                        streetView.Content = new StreetCaliView();
                        this.stepContainer.Items.Add(streetView);
                        break;
                    // An enabled step whose Name matches no case adds nothing and raises no error.
                    default:
                        break;
                }
            }
        }
    }
}
