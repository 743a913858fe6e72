using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using MwFramework.Controls.UIControl;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using Stylet;
using Zallavo.SemiFramework;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.MyPage.View;
using Zallavo.SemiFramework.WaferCalibration.MyPage.ViewModel;
using Zallavo.SemiFramework.WaferCalibration.ViewModel;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Interfaces;

namespace WaferCalibrationHost
{
    /// <summary>
    /// The host's part: registers its services with IoC, sets up the cameras of
    /// Config/Calibration.xml, loads the saved cutting data, opens the recipe Recipes/Demo and
    /// shows the wafer calibration page.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var parameters = new ParameterManager();
            parameters.Compose(typeof(WaferCalibrationViewModel).Assembly);
            IoC.Register<IEventAggregator>(new EventAggregator());
            IoC.Register<IParameterManager>(parameters);
            IoC.Register<IRouter>(new Router());
            IoC.Register<ISwitchViewMonitor>(new SwitchViewMonitor());

            var devices = new CameraAxisDevices();
            var motion = new MotionInitialConfig();
            foreach (CameraCalibration camera in Algorithm.Instance.Calibration.Cameras)
            {
                var cameraExtend = new MwCameraExtend(camera.Id, new MwCamera(camera.Width, camera.Height));
                devices.HardwareDeviceList.Add(new HardwareDevice(cameraExtend, new MwLight("环光"), new MwLight("同轴光"), new MwLight("背光")));
                motion.CameraStageFocus[camera.Id] = 5;
            }
            devices.SelectedIndex = 0;
            GlobalDevice.CameraAxisDevices = devices;
            SafeMotorMotion.MotionInitial = motion;
            if (File.Exists(CuttingDataManager.FilePath))
            {
                CuttingDataManager.Load();
            }

            var recipes = new RecipeService(parameters);
            var waferInfo = new WaferInfoViewModel();
            waferInfo.SetRecipeService(recipes);
            recipes.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes", "Demo"),
                new WaferAlignParameterViewModel(), waferInfo, new WaferChannelListViewModel());

            var view = new WaferCalibrationView { DataContext = new WaferCalibrationViewModel() };
            new Application().Run(new Window { Title = "Wafer calibration", Content = view, Width = 1400, Height = 900 });
        }
    }

    /// <summary>
    /// The host's page router: keeps the pages that were pushed.
    /// </summary>
    public class Router : IRouter
    {
        private readonly Stack<string> _pages = new Stack<string>();

        public void Push(string pageName)
        {
            _pages.Push(pageName);
        }

        public void GoBack()
        {
            if (_pages.Count > 0)
            {
                _pages.Pop();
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
