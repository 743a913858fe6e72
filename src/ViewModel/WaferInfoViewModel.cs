/*
 * Builds the WaferInfoParameter for a recipe tab that is stored as WaferInfoParameter.xml. Each
 * instance created by GetInstance gets the channel view model passed to the constructor and is
 * initialised with the name of the current recipe file. SetRecipeService must be called before
 * GetInstance, because GetInstance reads the current recipe path from that service. The
 * parameterless constructor leaves the channel view model null, so instances built through it
 * carry a null ChannelViewModel.
 */
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using ZallavoControl.Controls;
using ZallavoFramework.Core;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Stylet;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Path = System.IO.Path;
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.Device;
namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// 晶圆信息视图模型
    /// </summary>
    public class WaferInfoViewModel : RecipeTabModelBase<WaferInfoParameter>
    {

        #region 属性

        /// <summary>
        /// 获取文件名
        /// </summary>
        public string FileName => "WaferInfoParameter.xml";
        /// <summary>
        /// 获取实例
        /// </summary>
        /// <returns></returns>
        public override WaferInfoParameter GetInstance()
        {
            // Initial receives only the recipe file name without folder or extension, so a recipe
            // path ending in RecipeA.rcp gives "RecipeA". If no service was set, the path read
            // throws here.
            var instance = new WaferInfoParameter();

            instance.ChannelViewModel = _channelViewModel;

            //加载producpath
            instance.Initial(Path.GetFileNameWithoutExtension(_recipeService.CurRecipePath));
            return instance;
        }
        #endregion
        #region 字段
        RecipeItemViewModel _channelViewModel = null;
        RecipeService _recipeService = null;
        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化WaferInfoViewModel的新实例
        /// </summary>
        public WaferInfoViewModel() { }

        /// <summary>
        /// 初始化WaferInfoViewModel的新实例
        /// </summary>
        /// <param name="viewModel">通道视图模型</param>
        public WaferInfoViewModel(RecipeItemViewModel viewModel)
        {
            _channelViewModel = viewModel;
        }
        /// <summary>
        /// 设置recipeService
        /// </summary>
        /// <param name="recipeService"></param>
        public void SetRecipeService(RecipeService recipeService)
        {
            // Stored without checks; a later call replaces the service that GetInstance reads
            // from.
            _recipeService = recipeService;
        }
        #endregion
    }
}
