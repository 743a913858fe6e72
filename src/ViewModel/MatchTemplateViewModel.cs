/*
 * Wraps a template-matching service for binding. The constructor builds it from the global
 * camera-axis devices group, passing that group's hardware list and its X, Y, Z and turn axes.
 * When the group is null, the service gets an empty device list and null axes instead. Assigning
 * Service raises change notification, so bound views see a replaced service.
 */
using ZallavoFramework.Core.Common.Command;
using MwFramework.Controls.UIControl.ViewModel;
using System.Collections.Generic;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class MatchTemplateViewModel : BaseViewModel
    {

        public string Name { get; set; } = "HalconModel";

        private MwFramework.Controls.PatternTemplate.ViewModel.MatchTemplateService _service;

        public MwFramework.Controls.PatternTemplate.ViewModel.MatchTemplateService Service
        {
            get { return _service; }
            set
            {
                _service = value;
                this.RaisePropertyChanged("Service");
            }
        }

        public MatchTemplateViewModel()
        {
            if (DefaultConfig.GlobalDevice.CameraAxisDevices == null)
            {
                // Even with no camera-axis group, Service is still set to an object rather than
                // left null; it just has no devices and no axes.
                Service = new MwFramework.Controls.PatternTemplate.ViewModel.MatchTemplateService(new List<HardwareDevice>(), null, null, null, null);
            }
            else
            {
                Service = new MwFramework.Controls.PatternTemplate.ViewModel.MatchTemplateService(
                    DefaultConfig.GlobalDevice.CameraAxisDevices.HardwareDeviceList,
                DefaultConfig.GlobalDevice.CameraAxisDevices.AxisX,
                DefaultConfig.GlobalDevice.CameraAxisDevices.AxisY,
                DefaultConfig.GlobalDevice.CameraAxisDevices.AxisZ,
                DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn
                    );
            }
        }
    }
}
