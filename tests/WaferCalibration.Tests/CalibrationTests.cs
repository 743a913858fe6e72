/*
 * Tests for the wafer coordinate conversions, the work-range trim for a flat, and the choice of
 * centre and high-angle calculation strategy. Each test works inside a disposable TestHost and
 * calls Machine.SetUp, sometimes with a StepItem. Some tests then open a recipe through OpenRecipe
 * and set the cutting data the operations read. The asserted numbers fit a ruler frame offset (10,
 * -5) from machine coordinates, and rotations about the machine point (100, 50).
 */
using System.Reflection;
using System.Windows;
using MwFramework.ManagerService;
using Stylet;
using Xunit;
using Zallavo.SemiFramework;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using ZallavoFramework.Core.Interfaces;

namespace WaferCalibration.Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// Compares to six decimal places, so rounding left by the rotations does not fail a test.
        /// </summary>
        private static void AssertPoint(double x, double y, Point point)
        {
            Assert.Equal(x, point.X, 6);
            Assert.Equal(y, point.Y, 6);
        }

        /// <summary>
        /// Wires the recipe service into WaferInfoViewModel before Open. It returns the host's
        /// WaferInfoParameter, whose edits the later operations see; the work-range test changes
        /// the wafer type and flat through it.
        /// </summary>
        private static WaferInfoParameter OpenRecipe(TestHost host)
        {
            var service = new RecipeService(host.Parameters);
            var waferInfo = new WaferInfoViewModel();
            waferInfo.SetRecipeService(service);
            service.Open(host.RecipeFolder, new WaferAlignParameterViewModel(), waferInfo, new WaferChannelListViewModel());
            return host.Parameters.GetRecipeParameter<WaferInfoParameter>();
        }

        [Fact]
        public void CommonOperation_ConvertsBetweenWaferRulerAndMachineCoordinates()
        {
            using (var host = new TestHost())
            {
                Machine.SetUp();
                OpenRecipe(host);
                CuttingDataManager.CuttingData.WaferCenter_Real_X = 101;
                CuttingDataManager.CuttingData.WaferCenter_Real_Y = 52;

                // Measured at the CH1 channel's angle 0; at 90 the centre has turned about (100, 50).
                AssertPoint(98, 51, CommonOperation.Instance.GetWaferCenter_Real(90, true));
                // Ruler = machine + (10, -5): the real centre (98, 51) becomes (108, 46).
                AssertPoint(108, 46, CommonOperation.Instance.GetWaferCenter_Ruler(Machine.Camera, 90, true));
                Point ruler = CommonOperation.Instance.GetPointFromWaferToRuler(Machine.Camera, 90, new Point(3, 4), true);
                // The wafer offset (3, 4) is added to the ruler centre (108, 46), giving (111,
                // 50); the next line undoes it.
                AssertPoint(111, 50, ruler);
                AssertPoint(3, 4, CommonOperation.Instance.GetPointFromRulerToWafer(Machine.Camera, 90, ruler, true));
                // The rotation centre (100, 50) is (110, 45) in ruler terms. (110, 55) sits 10
                // above it, and turning -90 degrees puts it 10 to the right, at (120, 45).
                AssertPoint(120, 45, CommonOperation.Instance.GetPointAfterRotate_Ruler(Machine.Camera, new Point(110, 55), -90));

                // With the edge pattern off, the real centre at 90 degrees comes back as (100,
                // 50), not as the turned (101, 52).
                StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern = false;
                AssertPoint(100, 50, CommonOperation.Instance.GetWaferCenter_Real(90, true));
            }
        }

        [Fact]
        public void CommonOperation_WorkRangeTrimsTheFlatSide()
        {
            using (var host = new TestHost())
            {
                Machine.SetUp();
                WaferInfoParameter info = OpenRecipe(host);
                CuttingDataManager.CuttingData.WaferCenter_Real_X = 100;
                CuttingDataManager.CuttingData.WaferCenter_Real_Y = 50;
                CuttingDataManager.CuttingData.Radius = 100;
                info.Diameter = 200;
                // Radius 100 and a flat chord of 120 give a half-chord of 60. The flat therefore
                // lies sqrt(100² − 60²) = 80 from the centre and cuts 20 off that side.
                info.FlatDistance = 120;
                info.WaferType = EWaferType.Round;
                double maxX, maxY, minX, minY;

                CommonOperation.Instance.GetWaferWorkRange(0, EChannelType.CH1, out maxX, out maxY, out minX, out minY, true);
                // A round wafer spans the centre ±100 on each axis.
                Assert.Equal(new[] { 200.0, 150, 0, -50 }, new[] { maxX, maxY, minX, minY });

                info.WaferType = EWaferType.Wafer;
                info.FlatPosition = EFlatPosition.DegreeZero;
                CommonOperation.Instance.GetWaferWorkRange(0, EChannelType.CH1, out maxX, out maxY, out minX, out minY, true);
                // The flat at 0 degrees trims max Y to 50 + 80 = 130.
                Assert.Equal(new[] { 200.0, 130, 0, -50 }, new[] { maxX, maxY, minX, minY });

                // On the CH2 channel of a stepped wafer (CH2's angle above CH1's) the flat at 0
                // degrees lies on min X.
                CommonOperation.Instance.GetWaferWorkRange(0, EChannelType.CH2, out maxX, out maxY, out minX, out minY, true);
                // The 20 mm trim moves to min X (0 + 20), and max Y is back to 150.
                Assert.Equal(new[] { 200.0, 150, 20, -50 }, new[] { maxX, maxY, minX, minY });
            }
        }

        /// <summary>
        /// Keeps the last event it is handed, so the test can read what the calculation published.
        /// </summary>
        private class Listener : IHandle<WaferEdgeInspectByFragmentEvent>
        {
            public WaferEdgeInspectByFragmentEvent Message;

            public void Handle(WaferEdgeInspectByFragmentEvent message)
            {
                Message = message;
            }
        }

        [Fact]
        public void WaferCenterCalculate_UsesTheStrategyTheEdgeStepNames_ByPointOtherwise()
        {
            using (var host = new TestHost())
            {
                // The strategy is read from the private field _waferCenterCalculate, so renaming
                // that field breaks this test.
                FieldInfo strategy = typeof(WaferCenterCalculate).GetField("_waferCenterCalculate", BindingFlags.NonPublic | BindingFlags.Instance);
                Machine.SetUp();
                Assert.IsType<WaferCenterCalculateByPoint>(strategy.GetValue(new WaferCenterCalculate()));
                // A step with this name but an empty CaliClass still gives the by-point strategy.
                Machine.SetUp(new StepItem { Name = "边缘识别", CaliClass = "" });
                Assert.IsType<WaferCenterCalculateByPoint>(strategy.GetValue(new WaferCenterCalculate()));

                var camera = Machine.SetUp(new StepItem { Name = "边缘识别", CaliClass = "WaferCenterCalculateByFragment" });
                var calculate = new WaferCenterCalculate();
                Assert.IsType<WaferCenterCalculateByFragment>(strategy.GetValue(calculate));

                // The fragment's centre: pixel (59.5, 39.5) is 0.095/-0.005 mm from the image
                // centre; with the axes at (20, 30) that is ruler (20.095, 29.995), machine (10.095, 34.995).
                var listener = new Listener();
                host.Events.Subscribe(listener);
                // The frame built from 55..64 and 35..44 centres on their midpoints, pixel (59.5,
                // 39.5).
                camera.Camera.Frame = Machine.Frame(55, 35, 64, 44);
                GlobalDevice.CameraAxisDevices.AxisX.AbsoluteMove(20);
                GlobalDevice.CameraAxisDevices.AxisY.AbsoluteMove(30);
                // The published event carries IsInspectTest, the centre in pixels and in machine
                // units, and the edge points.
                calculate.InspectTest(camera, "edge");

                Assert.True(listener.Message.IsInspectTest);
                AssertPoint(59.5, 39.5, listener.Message.CenterPixel);
                // Ruler (20.095, 29.995) minus the (10, -5) offset.
                AssertPoint(10.095, 34.995, listener.Message.CenterReal);
                Assert.Equal(36, listener.Message.EdgePointPixelList.Count);
            }
        }

        [Fact]
        public void HighAngleCalculate_ConvertsAboutTheLowCentreOrTheWaferCentre()
        {
            using (var host = new TestHost())
            {
                var camera = Machine.SetUp(new StepItem { Name = "高倍角度", CaliClass = "HighAngleCalculateBaseOnLow" });
                OpenRecipe(host);
                // The low centre (102, 50) at base angle 0, turned 90 degrees about (100, 50),
                // lands at (100, 52), which is ruler (110, 47).
                CuttingDataManager.CuttingData.LowCenter_Real_X = 102;
                CuttingDataManager.CuttingData.LowCenter_Real_Y = 50;
                CuttingDataManager.CuttingData.LowCenterBaseAngle = 0;
                CuttingDataManager.CuttingData.WaferCenter_Real_X = 90;
                CuttingDataManager.CuttingData.WaferCenter_Real_Y = 40;
                GlobalDevice.CameraAxisDevices.AxisTurn.AbsoluteMove(90);

                // Low centre turned to 90 degrees: (100, 52).
                var onLow = new HighAngleCalculate();
                // Ruler (111, 45) minus (110, 47) gives base (1, -2); the next line adds it back.
                AssertPoint(1, -2, onLow.GetPointFromRulerToBase(camera, 90, new Point(111, 45)));
                AssertPoint(111, 45, onLow.GetPointFromBaseToRuler(camera, 90, new Point(1, -2)));

                // Wafer centre turned to 90 degrees: (110, 40).
                StepConfigManager.Instance.GetStepItem("高倍角度").CaliClass = "";
                var onWafer = new HighAngleCalculate();
                // The wafer centre (90, 40) turned 90 degrees is (110, 40), ruler (120, 35); so
                // (111, 35) maps to (-9, 0).
                AssertPoint(-9, 0, onWafer.GetPointFromRulerToBase(camera, 90, new Point(111, 35)));
            }
        }
    }
}
