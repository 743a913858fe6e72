// Stand-in for the maker's Zallavo.SemiFramework host (IoC, TaskManager, HardwareDevice) and its
// Zallavo.SemiFramework.DefaultConfig library (devices, step settings, cutting data, motion,
// calibration maths and vision), with only the members that the wafer calibration page calls.
// Devices are plain: axes keep their commanded position, cameras hand out the frame they hold
// (sharp at the focus height the host sets, one grey level less contrast for every 10 µm away
// from it) and lights keep their intensity. Vision results are computed from the frame's bright
// pixels.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using MwFramework.Controls.UIControl;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.AutoFocus;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using ZallavoFramework.Core.Interfaces;

namespace Zallavo.SemiFramework
{
    /// <summary>
    /// Reads and writes the stand-ins' settings and data files as XML.
    /// </summary>
    internal static class XmlFile
    {
        public static T Read<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }

    /// <summary>
    /// Service locator that the host fills with its services.
    /// </summary>
    public static class IoC
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void Register<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>
        /// The service registered for T, or null.
        /// </summary>
        public static T Get<T>()
        {
            lock (_services)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
            }
        }
    }

    /// <summary>
    /// Holds one instance of each motion and runs motions on a worker task.
    /// </summary>
    public class TaskManager
    {
        private readonly Dictionary<Type, DelegateBase> _instances = new Dictionary<Type, DelegateBase>();

        public static TaskManager Instance { get; } = new TaskManager();

        /// <summary>
        /// The one instance of this motion type, created on first use.
        /// </summary>
        public DelegateBase GetIntance(Type type)
        {
            lock (_instances)
            {
                DelegateBase instance;
                if (!_instances.TryGetValue(type, out instance))
                {
                    instance = (DelegateBase)Activator.CreateInstance(type);
                    _instances.Add(type, instance);
                }
                return instance;
            }
        }

        public Task AsyncStart(IRunDelegate motion, object state)
        {
            return Task.Run(() => motion.Run(state));
        }
    }

    /// <summary>
    /// A camera with its lights; its exposure and gain are the camera's.
    /// </summary>
    public class HardwareDevice
    {
        public HardwareDevice(MwCameraExtend camera, params MwLight[] lights)
        {
            Camera = camera;
            Lights = new ObservableCollection<MwLight>(lights);
        }

        public MwCameraExtend Camera { get; set; }

        public ObservableCollection<MwLight> Lights { get; set; } = new ObservableCollection<MwLight>();

        public double Exposure
        {
            get { double exposure = 0; Camera.Camera.GetExposureTime(ref exposure); return exposure; }
            set { Camera.Camera.SetExposureTime(value); }
        }

        public double Gain
        {
            get { double gain = 0; Camera.Camera.GetGain(ref gain); return gain; }
            set { Camera.Camera.SetGain(value); }
        }

        /// <summary>
        /// Index of the light that Intensity controls.
        /// </summary>
        public int SelectedIndex { get; set; }

        public int Intensity
        {
            get { return Lights[SelectedIndex].Intensity; }
            set { Lights[SelectedIndex].SetIntensity(value); }
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig
{
    /// <summary>
    /// The machine's devices.
    /// </summary>
    public static class GlobalDevice
    {
        public static CameraAxisDevices CameraAxisDevices { get; set; } = new CameraAxisDevices();
    }

    /// <summary>
    /// One 8-bit grey frame.
    /// </summary>
    public class CameraData : IDisposable
    {
        public CameraData(int width, int height, byte[] buffer = null)
        {
            Width = width;
            Height = height;
            Buffer = buffer ?? new byte[width * height];
        }

        public int Width { get; }

        public int Height { get; }

        public byte[] Buffer { get; private set; }

        public byte this[int x, int y] => Buffer[y * Width + x];

        public CameraData Clone()
        {
            return new CameraData(Width, Height, (byte[])Buffer.Clone());
        }

        public void Dispose()
        {
            Buffer = new byte[0];
        }
    }

    /// <summary>
    /// A frame that a grabbing camera received.
    /// </summary>
    public class CameraBufferReceivedEventArgs : EventArgs
    {
        public CameraBufferReceivedEventArgs(CameraData cameraData)
        {
            CameraData = cameraData;
        }

        public CameraData CameraData { get; }
    }

    /// <summary>
    /// Plain camera: it hands out the frame it holds (blank by default) and keeps its settings.
    /// The frame is sharp with the Z axis at FocusHeight, and loses contrast with every 10 µm away
    /// from it, over 2.54 mm on either side.
    /// </summary>
    public class MwCamera
    {
        private double _exposure = 1000;
        private double _gain = 1;

        public MwCamera(int width, int height)
        {
            Frame = new CameraData(width, height);
        }

        public event EventHandler<CameraBufferReceivedEventArgs> CameraBufferReceived;

        /// <summary>
        /// The frame the camera sees.
        /// </summary>
        public CameraData Frame { get; set; }

        public bool IsGrabbing { get; private set; }

        /// <summary>
        /// The Z height at which the frame is in focus.
        /// </summary>
        public double FocusHeight { get; set; }

        public double MinExposureTime { get; set; } = 10;

        public double MaxExposureTime { get; set; } = 100000;

        public double MinGain { get; set; } = 0;

        public double MaxGain { get; set; } = 20;

        public CameraData SnapImage(int timeout)
        {
            return Grab();
        }

        /// <summary>
        /// The frame as seen from the current Z: its contrast falls by one grey level for every
        /// 10 µm from FocusHeight, bright pixels toward 128 and dark ones toward 127 in turn, down
        /// to a single level 2.54 mm away. No pixel crosses mid grey.
        /// </summary>
        private CameraData Grab()
        {
            int lost = (int)Math.Min(254, Math.Round(Math.Abs(GlobalDevice.CameraAxisDevices.AxisZ.GetCmdPosition() - FocusHeight) / 0.01));
            CameraData frame = Frame.Clone();
            for (int i = 0; i < frame.Buffer.Length; i++)
            {
                byte value = frame.Buffer[i];
                frame.Buffer[i] = (byte)(value >= 128 ? Math.Max(128, value - (lost + 1) / 2) : Math.Min(127, value + lost / 2));
            }
            return frame;
        }

        public void StartGrabbing()
        {
            IsGrabbing = true;
        }

        public void StopGrabbing()
        {
            IsGrabbing = false;
        }

        /// <summary>
        /// A hardware trigger: a grabbing camera hands its frame to CameraBufferReceived.
        /// </summary>
        public void Trigger()
        {
            if (IsGrabbing)
            {
                CameraBufferReceived?.Invoke(this, new CameraBufferReceivedEventArgs(Grab()));
            }
        }

        public void GetExposureTime(ref double exposure)
        {
            exposure = _exposure;
        }

        public void SetExposureTime(double exposure)
        {
            _exposure = Math.Max(MinExposureTime, Math.Min(MaxExposureTime, exposure));
        }

        public void GetGain(ref double gain)
        {
            gain = _gain;
        }

        public void SetGain(double gain)
        {
            _gain = Math.Max(MinGain, Math.Min(MaxGain, gain));
        }

        public void GetSupportExposureTime(ref double max, ref double min)
        {
            min = MinExposureTime;
            max = MaxExposureTime;
        }

        public void GetSupportGain(ref double max, ref double min)
        {
            min = MinGain;
            max = MaxGain;
        }

        public void GetRoi(ref long x, ref long y, ref long width, ref long height)
        {
            x = 0;
            y = 0;
            width = Frame.Width;
            height = Frame.Height;
        }
    }

    /// <summary>
    /// Converts a value shown by the camera control.
    /// </summary>
    public delegate double GetConvertValue(double value);

    /// <summary>
    /// A shape of the camera control.
    /// </summary>
    public class PrimShape
    {
    }

    /// <summary>
    /// A cross drawn over the camera image.
    /// </summary>
    public class ShapeDrawing : PrimShape
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// A rectangle drawn over the camera image, from (X, Y) to (X1, Y1).
    /// </summary>
    public class RectShapeDrawing : ShapeDrawing
    {
        public double X1 { get; set; }

        public double Y1 { get; set; }
    }

    /// <summary>
    /// A text drawn over the camera image.
    /// </summary>
    public class TextShapeDrawing : ShapeDrawing
    {
        public string Text { get; set; }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.AutoFocus
{
    /// <summary>
    /// Settings of one auto-focus sweep.
    /// </summary>
    public class AutoFocusConfig
    {
        public int ChannelIndex { get; set; }

        public double InitialPos { get; set; }

        /// <summary>
        /// Step between frames, in µm.
        /// </summary>
        public double AutoFocusStep { get; set; } = 10;

        public double FocusCount { get; set; } = 20;

        public double InitialSpeed { get; set; } = 10;

        public double SamplingSpeed { get; set; } = 1;

        public double RetSpeed { get; set; } = 10;

        public double Sigma { get; set; } = 1;

        public AutoFocusConfig Clone()
        {
            return (AutoFocusConfig)MemberwiseClone();
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.Config
{
    /// <summary>
    /// A step of the calibration wizard.
    /// </summary>
    public class StepItem
    {
        /// <summary>
        /// The step's fixed name, by which the code finds it.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The shown name, "N.name" with the 1-based step number.
        /// </summary>
        public string ShowName { get; set; }

        public string CameraName { get; set; }

        public bool IsDo { get; set; }

        /// <summary>
        /// Name of the strategy class that the step uses.
        /// </summary>
        public string CaliClass { get; set; }
    }

    /// <summary>
    /// The step settings.
    /// </summary>
    public class StepConfigItem
    {
        public bool IsUseEdgePattern { get; set; }

        public bool IsEdgePatternUseBackLight { get; set; }

        public List<StepItem> StepItemList { get; set; } = new List<StepItem>();
    }

    /// <summary>
    /// Reads the step settings from a plain XML file.
    /// </summary>
    public class StepConfigManager
    {
        public static StepConfigManager Instance { get; } = new StepConfigManager();

        private static string DefaultPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "StepConfig.xml");

        private StepConfigManager()
        {
            if (File.Exists(DefaultPath))
            {
                StepConfigItem = XmlFile.Read<StepConfigItem>(DefaultPath);
            }
        }

        public StepConfigItem StepConfigItem { get; set; } = new StepConfigItem();

        /// <summary>
        /// The step of this name, or null.
        /// </summary>
        public StepItem GetStepItem(string name)
        {
            return StepConfigItem.StepItemList.Find(w => w.Name == name);
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.Data
{
    /// <summary>
    /// Measured data of one channel.
    /// </summary>
    public class ChannelData
    {
        public EChannelType ChannelType { get; set; }

        public double ChannelAngle { get; set; }

        public double ReferenceXPosition { get; set; }

        public double ReferenceYPosition { get; set; }
    }

    /// <summary>
    /// The wafer's measured cutting data.
    /// </summary>
    public class CuttingData
    {
        public List<ChannelData> ChannelDataList { get; set; } = new List<ChannelData>();

        public List<Point> EdgePixelPoints { get; set; } = new List<Point>();

        public double WaferCenter_Real_X { get; set; }

        public double WaferCenter_Real_Y { get; set; }

        public double Radius { get; set; }

        public double LowCenter_Real_X { get; set; }

        public double LowCenter_Real_Y { get; set; }

        public double LowCenterBaseAngle { get; set; }

        /// <summary>
        /// Starts a channel list of channelNum channels, one per channel type from 0.
        /// </summary>
        public void Initial(int channelNum)
        {
            ChannelDataList.Clear();
            for (int i = 0; i < channelNum; i++)
            {
                ChannelDataList.Add(new ChannelData { ChannelType = (EChannelType)i });
            }
        }

        public void Write()
        {
            CuttingDataManager.Write();
        }
    }

    /// <summary>
    /// Holds the cutting data and saves it to FilePath.
    /// </summary>
    public static class CuttingDataManager
    {
        public static CuttingData CuttingData { get; set; } = new CuttingData();

        public static string FilePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "CuttingData.xml");

        public static bool CameraChangedMove { get; set; }

        public static string CurrentSelectedCameraId { get; set; } = "";

        public static void Load()
        {
            CuttingData = XmlFile.Read<CuttingData>(FilePath);
        }

        public static void Write()
        {
            XmlFile.Write(FilePath, CuttingData);
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.Event
{
    /// <summary>
    /// The camera control selected another camera.
    /// </summary>
    public class CameraSelectedChangedEvent
    {
        public CameraSelectedChangedEvent(string oldSelectedCameraId, string newSelectedCameraId)
        {
            OldSelectedCameraId = oldSelectedCameraId;
            NewSelectedCameraId = newSelectedCameraId;
        }

        public string OldSelectedCameraId { get; set; }

        public string NewSelectedCameraId { get; set; }
    }

    /// <summary>
    /// A point of the wafer map was clicked: its offset from the map centre, and the map radius.
    /// </summary>
    public class WaferModeTriggerEvent
    {
        public double RelativePointX { get; set; }

        public double RelativePointY { get; set; }

        public double Radius { get; set; }
    }

    /// <summary>
    /// The wafer map asked for an auto focus.
    /// </summary>
    public class WaferModeAutoFocusEvent
    {
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.ExceptionExtends
{
    /// <summary>
    /// An image could not be identified.
    /// </summary>
    public class ImageIdentifyException : Exception
    {
        public ImageIdentifyException(string message) : base(message)
        {
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.Extends
{
    /// <summary>
    /// The settings of a camera as the camera settings panel shows them.
    /// </summary>
    public class CameraPorpertyExtend
    {
        public CameraPorpertyExtend(MwCamera camera)
        {
        }
    }

    /// <summary>
    /// An observable collection with Find.
    /// </summary>
    public class ObservableCollectionExtension<T> : ObservableCollection<T>
    {
        /// <summary>
        /// The first item that matches, or default.
        /// </summary>
        public T Find(Func<T, bool> match)
        {
            return this.FirstOrDefault(match);
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.Motion
{
    /// <summary>
    /// The machine's motion settings, set by the host: focus heights per camera, auto-focus
    /// settings per camera and the taught wafer edge positions.
    /// </summary>
    public class MotionInitialConfig : IMotionInitial
    {
        public Dictionary<string, double> CameraStageFocus { get; } = new Dictionary<string, double>();

        public Dictionary<string, AutoFocusConfig> AutoFocusConfigs { get; } = new Dictionary<string, AutoFocusConfig>();

        public string AutoFocusPortName { get; set; } = "COM1";

        public bool IsNeedSaveAutoFocusImage { get; set; }

        public WaferEdgeInspectPosition WaferEdgeInspectPos { get; } = new WaferEdgeInspectPosition();

        public double GetCameraStageFocus(string cameraId)
        {
            double focus;
            return CameraStageFocus.TryGetValue(cameraId, out focus) ? focus : 0;
        }

        public bool GetIsNeedSaveAutoFocusIamge()
        {
            return IsNeedSaveAutoFocusImage;
        }

        /// <summary>
        /// The wafer edge point: the taught edge inspect position.
        /// </summary>
        public void GetWaferEdgePatternPoint(out double x, out double y)
        {
            x = WaferEdgeInspectPos.WaferEdgeInspectPosX;
            y = WaferEdgeInspectPos.WaferEdgeInspectPosY;
        }

        public void RefreshAutoFocusData(ref string portName, ref AutoFocusConfig config, string cameraId, EAutoFocusMode mode, bool isTrigger)
        {
            portName = AutoFocusPortName;
            AutoFocusConfig stored;
            if (AutoFocusConfigs.TryGetValue(cameraId, out stored))
            {
                config = stored.Clone();
            }
        }

        /// <summary>
        /// The wafer's thickness: how far its focus height lies from the stage's.
        /// </summary>
        public void CalculateWaferThickness(string cameraId, double focus, out double thickness)
        {
            thickness = Math.Abs(focus - GetCameraStageFocus(cameraId));
        }
    }

    /// <summary>
    /// Moves the camera axes of GlobalDevice. Every move takes (position, wait for the axis,
    /// safe check); the stand-in axes are always safe.
    /// </summary>
    public static class SafeMotorMotion
    {
        private static CameraAxisDevices Devices => GlobalDevice.CameraAxisDevices;

        public static IMotionInitial MotionInitial { get; set; } = new MotionInitialConfig();

        private static void Move(IAxis axis, double position, bool axisWait)
        {
            axis.AbsoluteMove(position);
            if (axisWait)
            {
                axis.WaitPosition();
            }
        }

        private static void MoveBy(IAxis axis, double distance, bool axisWait)
        {
            axis.RelativeMove(distance);
            if (axisWait)
            {
                axis.WaitPosition();
            }
        }

        public static void SafeAbsoluteMove_X(double position, bool axisWait = true, bool safeCheck = true)
        {
            Move(Devices.AxisX, position, axisWait);
        }

        public static void SafeAbsoluteMove_Y(double position, bool axisWait = true, bool safeCheck = true)
        {
            Move(Devices.AxisY, position, axisWait);
        }

        public static void SafeAbsoluteMove_Z(double position, bool axisWait = true, bool safeCheck = true)
        {
            Move(Devices.AxisZ, position, axisWait);
        }

        public static void SafeAbsoluteMove_Turn(double position, bool axisWait = true, bool safeCheck = true)
        {
            Move(Devices.AxisTurn, position, axisWait);
        }

        public static void SafeRelativeMove_Y(double distance, bool axisWait = true, bool safeCheck = true)
        {
            MoveBy(Devices.AxisY, distance, axisWait);
        }

        public static void SafeRelativeMove_Z(double distance, bool axisWait = true, bool safeCheck = true)
        {
            MoveBy(Devices.AxisZ, distance, axisWait);
        }

        public static void SafeRelativeMove_Turn(double distance, bool axisWait = true, bool safeCheck = true)
        {
            MoveBy(Devices.AxisTurn, distance, axisWait);
        }

        /// <summary>
        /// Moves Z to the stage focus height of this camera.
        /// </summary>
        public static void SafeMoveToCameraFocus(string cameraId, bool axisWait = true, bool safeCheck = true)
        {
            Move(Devices.AxisZ, MotionInitial.GetCameraStageFocus(cameraId), axisWait);
        }

        /// <summary>
        /// Moves X and Y to the taught wafer edge point.
        /// </summary>
        public static void SafeMoveToWaferEdgePoint(bool axisWait = true)
        {
            double x, y;
            MotionInitial.GetWaferEdgePatternPoint(out x, out y);
            Move(Devices.AxisX, x, axisWait);
            Move(Devices.AxisY, y, axisWait);
        }

        public static void WaitPosition_X(int timeout = int.MaxValue)
        {
            Devices.AxisX.WaitPosition();
        }

        public static void WaitPosition_Y(int timeout = int.MaxValue)
        {
            Devices.AxisY.WaitPosition();
        }

        public static void WaitPosition_Turn(int timeout = int.MaxValue)
        {
            Devices.AxisTurn.WaitPosition();
        }

        public static void SetMotionCommon(IAxis axis, double velocity, double acceleration, double deceleration, double jerk)
        {
            axis.SetMotion(velocity, acceleration, deceleration, jerk);
        }

        // The SetMotionCommon_ methods restore an axis's common motion profile, which the plain
        // axes do not keep.
        public static void SetMotionCommon_X()
        {
        }

        public static void SetMotionCommon_Y()
        {
        }

        public static void SetMotionCommon_Z()
        {
        }

        public static void SetMotionCommon_Turn()
        {
        }
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.SemiTermDef
{
    /// <summary>
    /// The wafer's channels (cutting directions), one for each channel of a recipe.
    /// </summary>
    public enum EChannelType
    {
        CH1 = 0,
        CH2 = 1,
        CH3 = 2,
        CH4 = 3,
    }

    public enum EFlatPosition
    {
        DegreeZero,
        DegreeNintey,
        DegreeOneEighty,
        Degree2NTend,
        Left,
    }

    public enum EWaferShape
    {
        Circular,
    }

    public enum EWaferSize
    {
        Six,
        Eight,
        Twelve,
    }

    public enum EWaferType
    {
        Wafer,
        Round,
        Frame,
    }

    public enum EAutoFocusMode
    {
        Single,
    }
}

namespace Zallavo.SemiFramework.DefaultConfig.Vision
{
    /// <summary>
    /// Calibration of one camera: where it sees relative to machine coordinates, and the size of
    /// its pixels.
    /// </summary>
    public class CameraCalibration
    {
        public string Id { get; set; }

        /// <summary>
        /// Ruler (axis) position minus machine position of a point under this camera's centre.
        /// </summary>
        public double OffsetX { get; set; }

        public double OffsetY { get; set; }

        /// <summary>
        /// Size of a pixel in mm; the sign says which way the image axis runs.
        /// </summary>
        public double ResolutionX { get; set; } = 0.001;

        public double ResolutionY { get; set; } = 0.001;

        public int Width { get; set; } = 1280;

        public int Height { get; set; } = 1024;
    }

    /// <summary>
    /// The calibration values that Algorithm reads.
    /// </summary>
    public class CalibrationData
    {
        public double RotateCenterX { get; set; }

        public double RotateCenterY { get; set; }

        public List<CameraCalibration> Cameras { get; set; } = new List<CameraCalibration>();
    }

    /// <summary>
    /// Calibration maths: machine ("real") coordinates, each camera's ruler (axis position that
    /// brings a point under that camera's centre), its pixels, and rotation about the table
    /// centre. Angles are in degrees.
    /// </summary>
    public class Algorithm
    {
        public static Algorithm Instance { get; } = new Algorithm();

        private static string DefaultPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Calibration.xml");

        private Algorithm()
        {
            if (File.Exists(DefaultPath))
            {
                Calibration = XmlFile.Read<CalibrationData>(DefaultPath);
            }
        }

        public CalibrationData Calibration { get; set; } = new CalibrationData();

        private CameraCalibration GetCamera(string cameraId)
        {
            CameraCalibration camera = Calibration.Cameras.Find(w => w.Id == cameraId);
            if (camera == null)
            {
                throw new KeyNotFoundException("No calibration for camera " + cameraId);
            }
            return camera;
        }

        public Point GetRotateCenter_Real()
        {
            return new Point(Calibration.RotateCenterX, Calibration.RotateCenterY);
        }

        public Point GetRotateCenter_Ruler(string cameraId)
        {
            return GetRulerInCamera(cameraId, GetRotateCenter_Real());
        }

        public Point GetRulerInCamera(string cameraId, Point real)
        {
            CameraCalibration camera = GetCamera(cameraId);
            return new Point(real.X + camera.OffsetX, real.Y + camera.OffsetY);
        }

        public Point GetRealByCamera(string cameraId, Point ruler)
        {
            CameraCalibration camera = GetCamera(cameraId);
            return new Point(ruler.X - camera.OffsetX, ruler.Y - camera.OffsetY);
        }

        /// <summary>
        /// Ruler point of the selected camera.
        /// </summary>
        public Point GetRuler(Point real)
        {
            return GetRulerInCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, real);
        }

        public Point CameraPointConvert(string fromCameraId, string toCameraId, Point ruler)
        {
            return GetRulerInCamera(toCameraId, GetRealByCamera(fromCameraId, ruler));
        }

        /// <summary>
        /// The axis position that brings this pixel of the image taken at cameraPosition to the
        /// image centre.
        /// </summary>
        public Point MoveToPixelPoint(string cameraId, Point cameraPosition, Point pixel)
        {
            CameraCalibration camera = GetCamera(cameraId);
            return new Point(cameraPosition.X + (pixel.X - camera.Width / 2.0) * camera.ResolutionX,
                cameraPosition.Y + (pixel.Y - camera.Height / 2.0) * camera.ResolutionY);
        }

        /// <summary>
        /// Machine point of a pixel of the image the camera takes at the current axis position.
        /// </summary>
        public Point GetRealByCameraPixelPoint(string cameraId, Point pixel)
        {
            var position = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
            return GetRealByCamera(cameraId, MoveToPixelPoint(cameraId, position, pixel));
        }

        /// <summary>
        /// The point turned by angle degrees about center.
        /// </summary>
        public Point GetPointAfterRotation_Real(Point point, Point center, double angle)
        {
            double radian = angle * Math.PI / 180;
            double dx = point.X - center.X;
            double dy = point.Y - center.Y;
            return new Point(center.X + dx * Math.Cos(radian) - dy * Math.Sin(radian),
                center.Y + dx * Math.Sin(radian) + dy * Math.Cos(radian));
        }

        /// <summary>
        /// Angle in degrees of the line from point1 to point2, as the turn that levels it: a turn
        /// by this angle (GetPointAfterRotation_Real) brings the line to angle 0.
        /// </summary>
        public double GetTwoPointLineAngle_Real(Point point1, Point point2)
        {
            return -Math.Atan2(point2.Y - point1.Y, point2.X - point1.X) * 180 / Math.PI;
        }

        public double GetTwoPointLineAngle_Ruler(Point point1, Point point2)
        {
            return GetTwoPointLineAngle_Real(point1, point2);
        }

        public double GetTwoPointXDistance_Ruler(Point point1, Point point2)
        {
            return point2.X - point1.X;
        }

        public double GetTwoPointYDistance_Ruler(Point point1, Point point2)
        {
            return point2.Y - point1.Y;
        }

        /// <summary>
        /// Least-squares circle through the points.
        /// </summary>
        public void FitCircle(double[] pointsX, double[] pointsY, out double centerX, out double centerY, out double radius)
        {
            int n = pointsX.Length;
            if (n < 3)
            {
                throw new ArgumentException("A circle needs at least three points");
            }
            double mx = pointsX.Average(), my = pointsY.Average();
            double suu = 0, svv = 0, suv = 0, suuu = 0, svvv = 0, suvv = 0, svuu = 0;
            for (int i = 0; i < n; i++)
            {
                double u = pointsX[i] - mx, v = pointsY[i] - my;
                suu += u * u;
                svv += v * v;
                suv += u * v;
                suuu += u * u * u;
                svvv += v * v * v;
                suvv += u * v * v;
                svuu += v * u * u;
            }
            double det = suu * svv - suv * suv;
            if (Math.Abs(det) < 1e-12)
            {
                throw new ArgumentException("The points lie on a line");
            }
            double a = (suuu + suvv) / 2, b = (svvv + svuu) / 2;
            double uc = (a * svv - b * suv) / det;
            double vc = (b * suu - a * suv) / det;
            centerX = uc + mx;
            centerY = vc + my;
            radius = Math.Sqrt(uc * uc + vc * vc + (suu + svv) / n);
        }
    }

    /// <summary>
    /// A rectangle in image pixels.
    /// </summary>
    public class ImageRectangle
    {
        public Point StartPoint { get; set; }

        public Point EndPoint { get; set; }
    }

    /// <summary>
    /// Result of a pattern search.
    /// </summary>
    public class ImageIdentificationResult
    {
        /// <summary>
        /// Centre of the found pattern in image pixels.
        /// </summary>
        public Point Cross { get; set; }

        /// <summary>
        /// Centre of the found pattern in ruler coordinates.
        /// </summary>
        public Point RulerCenter { get; set; }

        public double Angle { get; set; }

        public double Score { get; set; }

        public ImageRectangle Rectangle { get; set; } = new ImageRectangle();

        public string ErrString { get; set; } = "";

        public ImageIdentificationResult Clone()
        {
            var result = (ImageIdentificationResult)MemberwiseClone();
            result.Rectangle = new ImageRectangle { StartPoint = Rectangle.StartPoint, EndPoint = Rectangle.EndPoint };
            return result;
        }
    }

    /// <summary>
    /// Plain vision stand-in: a pattern is the bright part of the frame (pixels of at least
    /// Threshold). Results are computed from it; a frame without it reports not found.
    /// </summary>
    public class VisionProcess
    {
        public static VisionProcess Instance { get; } = new VisionProcess();

        private const byte Threshold = 128;

        public string CurrentRecipePath { get; set; } = "";

        private List<Point> BrightPixels(CameraData image)
        {
            var points = new List<Point>();
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    if (image[x, y] >= Threshold)
                    {
                        points.Add(new Point(x, y));
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Bright pixels beside a dark pixel of the frame; the frame's border is no edge.
        /// </summary>
        private List<Point> EdgePixels(CameraData image)
        {
            Func<int, int, bool> dark = (x, y) => x >= 0 && y >= 0 && x < image.Width && y < image.Height && image[x, y] < Threshold;
            return BrightPixels(image).Where(p => dark((int)p.X - 1, (int)p.Y) || dark((int)p.X + 1, (int)p.Y)
                || dark((int)p.X, (int)p.Y - 1) || dark((int)p.X, (int)p.Y + 1)).ToList();
        }

        private Point ToRuler(string cameraId, Point position, Point pixel)
        {
            return Algorithm.Instance.MoveToPixelPoint(cameraId, position, pixel);
        }

        public void GetCameraResolution(string cameraId, out double resolutionX, out double resolutionY)
        {
            CameraCalibration camera = Algorithm.Instance.Calibration.Cameras.Single(w => w.Id == cameraId);
            resolutionX = camera.ResolutionX;
            resolutionY = camera.ResolutionY;
        }

        /// <summary>
        /// Finds the pattern: its centroid, its orientation from the second moments in ruler
        /// coordinates (as GetTwoPointLineAngle_Ruler gives a line's), its bounding box and its
        /// mean brightness as score. position is the axis position of the image.
        /// </summary>
        public bool PatternModel(CameraData image, string cameraId, string modelName, Point position, ref ImageIdentificationResult result)
        {
            result = new ImageIdentificationResult();
            List<Point> points = BrightPixels(image);
            if (points.Count == 0)
            {
                result.ErrString = "未找到模板";
                return false;
            }
            double cx = points.Average(p => p.X), cy = points.Average(p => p.Y);
            double resolutionX, resolutionY;
            GetCameraResolution(cameraId, out resolutionX, out resolutionY);
            double mxx = points.Average(p => (p.X - cx) * resolutionX * (p.X - cx) * resolutionX);
            double myy = points.Average(p => (p.Y - cy) * resolutionY * (p.Y - cy) * resolutionY);
            double mxy = points.Average(p => (p.X - cx) * resolutionX * (p.Y - cy) * resolutionY);
            result.Cross = new Point(cx, cy);
            result.RulerCenter = ToRuler(cameraId, position, result.Cross);
            result.Angle = -0.5 * Math.Atan2(2 * mxy, mxx - myy) * 180 / Math.PI;
            result.Score = points.Average(p => (double)image[(int)p.X, (int)p.Y]) / 255;
            result.Rectangle = new ImageRectangle
            {
                StartPoint = new Point(points.Min(p => p.X), points.Min(p => p.Y)),
                EndPoint = new Point(points.Max(p => p.X), points.Max(p => p.Y)),
            };
            return true;
        }

        /// <summary>
        /// Counts the separate bright regions of a stitched image.
        /// </summary>
        public void PatternModels(SemiconductorVisionAlgorithm.SemiParams.Camera image, string cameraId, string modelName, ref int count)
        {
            var frame = new CameraData(image.Width, image.Height, (byte[])image.Ptr);
            var seen = new HashSet<Point>();
            count = 0;
            foreach (Point start in BrightPixels(frame))
            {
                if (!seen.Add(start))
                {
                    continue;
                }
                count++;
                var stack = new Stack<Point>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    Point p = stack.Pop();
                    foreach (var n in new[] { new Point(p.X - 1, p.Y), new Point(p.X + 1, p.Y), new Point(p.X, p.Y - 1), new Point(p.X, p.Y + 1) })
                    {
                        if (n.X >= 0 && n.Y >= 0 && n.X < frame.Width && n.Y < frame.Height && frame[(int)n.X, (int)n.Y] >= Threshold && seen.Add(n))
                        {
                            stack.Push(n);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Edge points of the wafer in the image: in ruler (camera) coordinates, and in pixels.
        /// </summary>
        public bool EdgePattern(CameraData image, string cameraId, string modelName, Point position, ref Point[] rulerPoints, out Point[] pixelPoints)
        {
            pixelPoints = EdgePixels(image).ToArray();
            rulerPoints = pixelPoints.Select(p => ToRuler(cameraId, position, p)).ToArray();
            return pixelPoints.Length > 0;
        }

        /// <summary>
        /// A wafer fragment: the machine point and the pixel of its centroid, and its edge pixels.
        /// </summary>
        public bool InspectFragment(CameraData image, string cameraId, string modelName, Point position, out Point centerReal, out Point centerPixel, out Point[] edgePixels)
        {
            centerReal = new Point();
            centerPixel = new Point();
            edgePixels = EdgePixels(image).ToArray();
            if (edgePixels.Length == 0)
            {
                return false;
            }
            List<Point> points = BrightPixels(image);
            centerPixel = new Point(points.Average(p => p.X), points.Average(p => p.Y));
            centerReal = Algorithm.Instance.GetRealByCamera(cameraId, ToRuler(cameraId, position, centerPixel));
            return true;
        }

        /// <summary>
        /// The wafer's circle fitted to its edge: centre in ruler coordinates and in pixels,
        /// radius in mm, and the edge pixels.
        /// </summary>
        public bool InspectWafer(CameraData image, string cameraId, string modelName, Point position, out Point centerRuler, out Point centerPixel, out double radius, out Point[] edgePixels)
        {
            centerRuler = new Point();
            centerPixel = new Point();
            radius = 0;
            edgePixels = EdgePixels(image).ToArray();
            if (edgePixels.Length < 3)
            {
                return false;
            }
            Point[] rulerPoints = edgePixels.Select(p => ToRuler(cameraId, position, p)).ToArray();
            double x, y;
            Algorithm.Instance.FitCircle(rulerPoints.Select(p => p.X).ToArray(), rulerPoints.Select(p => p.Y).ToArray(), out x, out y, out radius);
            centerRuler = new Point(x, y);
            double pixelRadius;
            Algorithm.Instance.FitCircle(edgePixels.Select(p => p.X).ToArray(), edgePixels.Select(p => p.Y).ToArray(), out x, out y, out pixelRadius);
            centerPixel = new Point(x, y);
            return true;
        }

        /// <summary>
        /// Focus from a sweep of frames taken every step mm from initialPos: each frame's sharpness
        /// (mean squared gradient) goes to entropyList and its height to focusList; z is the
        /// height of the sharpest frame. Frames without any contrast report not found.
        /// </summary>
        public bool AutoFocusImagesProcess(CameraData[] images, double initialPos, double step, double sigma, ref double z, ref List<double> focusList, ref List<double> entropyList, bool isSaveImage)
        {
            focusList = new List<double>();
            entropyList = new List<double>();
            for (int i = 0; i < images.Length; i++)
            {
                CameraData image = images[i];
                double sum = 0;
                for (int y = 0; y < image.Height - 1; y++)
                {
                    for (int x = 0; x < image.Width - 1; x++)
                    {
                        double gx = image[x + 1, y] - image[x, y];
                        double gy = image[x, y + 1] - image[x, y];
                        sum += gx * gx + gy * gy;
                    }
                }
                focusList.Add(initialPos + i * step);
                entropyList.Add(sum / Math.Max(1, image.Width * image.Height));
            }
            if (entropyList.Count == 0 || entropyList.Max() <= 0)
            {
                return false;
            }
            z = focusList[entropyList.IndexOf(entropyList.Max())];
            return true;
        }
    }
}

namespace Zallavo.SemiFramework.SemiconductorGeneralControl.View
{
    /// <summary>
    /// Plain stand-in for the wafer map: a disc; a click publishes a WaferModeTriggerEvent with
    /// the point's offset from the centre (Y up) and the disc's radius, and a double click a
    /// WaferModeAutoFocusEvent.
    /// </summary>
    public class WaferModeControl : System.Windows.Controls.UserControl
    {
        private readonly System.Windows.Shapes.Ellipse _wafer = new System.Windows.Shapes.Ellipse
        {
            Width = 200,
            Height = 200,
            Stroke = System.Windows.Media.Brushes.Gray,
            Fill = System.Windows.Media.Brushes.LightGray,
        };

        public WaferModeControl()
        {
            Content = _wafer;
            _wafer.MouseLeftButtonDown += (sender, e) =>
            {
                var events = IoC.Get<Stylet.IEventAggregator>();
                if (e.ClickCount > 1)
                {
                    events?.Publish(new DefaultConfig.Event.WaferModeAutoFocusEvent());
                    return;
                }
                Point point = e.GetPosition(_wafer);
                double radius = _wafer.Width / 2;
                events?.Publish(new DefaultConfig.Event.WaferModeTriggerEvent
                {
                    RelativePointX = point.X - radius,
                    RelativePointY = radius - point.Y,
                    Radius = radius,
                });
            };
        }
    }
}
