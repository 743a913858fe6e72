using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MwFramework.Controls.UIControl;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using Stylet;
using Zallavo.SemiFramework;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.AutoFocus;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.MyPage.View;
using Zallavo.SemiFramework.WaferCalibration.MyPage.ViewModel;
using Zallavo.SemiFramework.WaferCalibration.View;
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Interfaces;

namespace WaferCalibrationHost
{
    /// <summary>
    /// The host's part, in the order Main sets it up: the application and its window, the host's
    /// services in IoC, the cameras of Config/Calibration.xml grabbing a drawn wafer, the motion
    /// settings, the recipe Recipes/Demo opened and the vision recipe path set, the cutting data,
    /// then the recipe tabs and the wafer calibration page, between which the router switches.
    /// </summary>
    public static class Program
    {
        private const double StageFocus = 5;

        /// <summary>
        /// The drawn wafer's surface lies this far (mm) above the stage focus.
        /// </summary>
        private const double WaferThickness = 0.05;

        [STAThread]
        public static void Main()
        {
            // The main window must be shown before the page is built: its teach screens make the
            // main window the owner of their template editor, and WPF refuses an owner never shown.
            var app = new Application();
            var pages = new TabControl();
            app.MainWindow = new Window { Title = "Wafer calibration", Content = pages, Width = 1400, Height = 900 };
            app.MainWindow.Show();

            var parameters = new ParameterManager();
            parameters.Compose(typeof(WaferCalibrationViewModel).Assembly);
            IoC.Register<IEventAggregator>(new EventAggregator());
            IoC.Register<IParameterManager>(parameters);
            IoC.Register<IRouter>(new Router(pages));
            IoC.Register<ISwitchViewMonitor>(new SwitchViewMonitor());

            var devices = new CameraAxisDevices();
            var motion = new MotionInitialConfig();
            foreach (CameraCalibration camera in Algorithm.Instance.Calibration.Cameras)
            {
                var mwCamera = new MwCamera(camera.Width, camera.Height) { FocusHeight = StageFocus + WaferThickness };
                DrawWafer(mwCamera.Frame);
                mwCamera.StartGrabbing();
                devices.HardwareDeviceList.Add(new HardwareDevice(new MwCameraExtend(camera.Id, mwCamera), new MwLight("环光"), new MwLight("同轴光"), new MwLight("背光")));

                motion.CameraStageFocus[camera.Id] = StageFocus;
                var autoFocus = new AutoFocusConfig();
                autoFocus.InitialPos = StageFocus - autoFocus.FocusCount * autoFocus.AutoFocusStep / 1000 / 2;
                motion.AutoFocusConfigs[camera.Id] = autoFocus;
            }
            devices.SelectedIndex = 0;
            GlobalDevice.CameraAxisDevices = devices;
            SafeMotorMotion.MotionInitial = motion;

            var recipes = new RecipeService(parameters);
            var waferInfo = new WaferInfoViewModel();
            var waferAlign = new WaferAlignParameterViewModel();
            var channelList = new WaferChannelListViewModel();
            waferInfo.SetRecipeService(recipes);
            string recipePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes", "Demo");
            recipes.Open(recipePath, waferAlign, waferInfo, channelList);
            VisionProcess.Instance.CurrentRecipePath = recipePath;

            if (File.Exists(CuttingDataManager.FilePath))
            {
                CuttingDataManager.Load();
            }
            else
            {
                CuttingDataManager.CuttingData.Initial(waferInfo.RecipeParameter.Parameter.ChannelNum);
            }

            pages.Items.Add(new TabItem { Header = "WaferInfo", Content = new WaferInfoView { DataContext = waferInfo.RecipeParameter.Parameter } });
            pages.Items.Add(new TabItem { Header = "WaferAlign", Content = new WaferAlignParameterView { DataContext = waferAlign.RecipeParameter.Parameter } });
            pages.Items.Add(new TabItem { Header = "WaferChannelList", Content = new WaferChannelListView { DataContext = channelList.RecipeParameter.Parameter } });
            pages.Items.Add(new TabItem { Header = "WaferCalibration", Content = new WaferCalibrationView { DataContext = new WaferCalibrationViewModel() } });
            app.Run(app.MainWindow);
        }

        /// <summary>
        /// Draws what the cameras see: the wafer, a bright disc whose edge crosses the lower part
        /// of the view, and a small bright mark near the centre.
        /// </summary>
        private static void DrawWafer(CameraData frame)
        {
            double centerX = frame.Width / 2.0, centerY = frame.Height * 2.0, radius = frame.Height * 1.3;
            for (int y = 0; y < frame.Height; y++)
            {
                for (int x = 0; x < frame.Width; x++)
                {
                    bool wafer = (x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) <= radius * radius;
                    bool mark = Math.Abs(x - frame.Width / 2) < 10 && Math.Abs(y - frame.Height / 2) < 10;
                    frame.Buffer[y * frame.Width + x] = (byte)(wafer || mark ? 255 : 0);
                }
            }
        }
    }

    /// <summary>
    /// The host's page router: brings forward the tab of the page it is asked for, and goes back
    /// to the pages shown before.
    /// </summary>
    public class Router : IRouter
    {
        private readonly TabControl _pages;
        private readonly Stack<object> _shownBefore = new Stack<object>();

        public Router(TabControl pages)
        {
            _pages = pages;
        }

        public void Push(string pageName)
        {
            TabItem page = _pages.Items.OfType<TabItem>().FirstOrDefault(w => (string)w.Header == pageName);
            if (page != null && page != _pages.SelectedItem)
            {
                _shownBefore.Push(_pages.SelectedItem);
                _pages.SelectedItem = page;
            }
        }

        public void GoBack()
        {
            if (_shownBefore.Count > 0)
            {
                _pages.SelectedItem = _shownBefore.Pop();
            }
        }
    }

    /// <summary>
    /// The host's view switch lock.
    /// </summary>
    public class SwitchViewMonitor : ISwitchViewMonitor
    {
        public bool IsLocked { get; private set; }

        public bool IsInRecipeEditing { get; set; }

        public void LockSwicthView()
        {
            IsLocked = true;
        }

        public void LockSwicthViewWithoutManualControl()
        {
            IsLocked = true;
        }

        public void ReleaseSwicthView()
        {
            IsLocked = false;
        }

        public bool GetIsInRecipeEditing()
        {
            return IsInRecipeEditing;
        }
    }
}
