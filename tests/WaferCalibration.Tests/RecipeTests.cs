using System.Collections.Generic;
using System.Linq;
using MwFramework.ManagerService;
using Xunit;
using Zallavo.SemiFramework;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using ZallavoFramework.Core.Interfaces;

namespace WaferCalibration.Tests
{
    public class RecipeTests
    {
        private static RecipeService OpenRecipe(string folder)
        {
            var manager = new ParameterManager();
            IoC.Register<IParameterManager>(manager);
            var service = new RecipeService(manager);
            var waferInfo = new WaferInfoViewModel();
            waferInfo.SetRecipeService(service);
            service.Open(folder, new WaferAlignParameterViewModel(), waferInfo, new WaferChannelListViewModel());
            return service;
        }

        [Fact]
        public void RecipeTabParameters_AreCreatedSavedAndLoadedAgain()
        {
            using (var host = new TestHost())
            {
                RecipeService service = OpenRecipe(host.RecipeFolder);
                var list = (IParamList)IoC.Get<IParameterManager>();
                IRecipeProcessParameter<WaferInfoParameter> info = list.GetRecipeOpenParameter<WaferInfoParameter>();
                Assert.Equal("ProductA", info.Parameter.WaferName);
                Assert.Equal(2, list.GetRecipeParameter<WaferChannelListItem>().WaferChannelList.Count);
                info.Parameter.Diameter = 150;
                info.Parameter.ChannelNum = 4;
                info.Write();
                list.GetRecipeParameter<WaferAlignParameter>().WaferEdgeCali.Exposure = 2345;
                list.GetRecipeOpenParameter<WaferAlignParameter>().Write();
                list.GetRecipeParameter<WaferChannelListItem>().Initial(4);
                list.GetRecipeOpenParameter<WaferChannelListItem>().Write();

                OpenRecipe(host.RecipeFolder);
                var reloaded = (IParamList)IoC.Get<IParameterManager>();
                Assert.NotSame(list, reloaded);
                Assert.Equal(150, reloaded.GetRecipeParameter<WaferInfoParameter>().Diameter);
                Assert.Equal(4, reloaded.GetRecipeParameter<WaferInfoParameter>().ChannelNum);
                Assert.Equal(2345, reloaded.GetRecipeParameter<WaferAlignParameter>().WaferEdgeCali.Exposure);
                Assert.Equal(new double[] { 0, 90, 180, 270 }, reloaded.GetRecipeParameter<WaferChannelListItem>().WaferChannelList.Select(w => w.Angle));
            }
        }

        [Fact]
        public void AngleAndCentreParameters_AreBuiltWithoutTheirStepConfigured()
        {
            using (new TestHost())
            {
                Machine.SetUp();
                StepConfigManager.Instance.StepConfigItem = new StepConfigItem { StepItemList = new List<StepItem>() };

                Assert.Empty(((HighAngleCalibrationListParameter)new HighAngleCalibrationListParameter().Clone()).HighAngleCalibrationList);
                Assert.Equal(0, ((WaferCenterCalibrationParameter)new WaferCenterCalibrationParameter().Clone()).MaxExposure);
                Assert.Equal(0, ((LowAngleCalibrationParameter)new LowAngleCalibrationParameter().Clone()).MaxExposure);
            }
        }

        [Fact]
        public void HighAngleOffsetLimits_KeepTheirOwnValuesWhenTheChannelListLacksTheirChannel()
        {
            using (var host = new TestHost())
            {
                OpenRecipe(host.RecipeFolder);
                var high = new HighAngleCalibrationParameter { ChannelType = EChannelType.CH3, OffsetMin = -1, OffsetMax = 1 };
                var clone = (HighAngleCalibrationParameter)high.Clone();
                Assert.Equal(-1, clone.OffsetMin);
                Assert.Equal(1, clone.OffsetMax);
            }
        }

        [Fact]
        public void WaferInfoClone_KeepsItsChannelList_AndLeavesTheOpenRecipesChannelsAsTheyAre()
        {
            using (var host = new TestHost())
            {
                var alone = (WaferInfoParameter)new WaferInfoParameter().Clone();
                Assert.Equal(4.025, alone.StepCH1);

                OpenRecipe(host.RecipeFolder);
                var list = (IParamList)IoC.Get<IParameterManager>();
                var info = list.GetRecipeParameter<WaferInfoParameter>();
                info.StepCH1 = 7;
                var channels = list.GetRecipeParameter<WaferChannelListItem>().WaferChannelList;
                channels[0].DieBlockHeight = 5;
                channels[1].DieBlockHeight = 6;
                var clone = (WaferInfoParameter)info.Clone();
                Assert.Equal(new double[] { 5, 6 }, channels.Select(w => w.DieBlockHeight));
                Assert.Equal(6, clone.StepCH2);
            }
        }
    }
}
