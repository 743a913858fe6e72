using System;
using System.IO;
using MwFramework.ManagerService;
using Stylet;
using Xunit;
using Zallavo.SemiFramework;
using ZallavoFramework.Core.Interfaces;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaferCalibration.Tests
{
    /// <summary>
    /// Sets up the host's services as the host program does: event aggregator, parameter manager
    /// and a recipe folder.
    /// </summary>
    public class TestHost : IDisposable
    {
        public TestHost()
        {
            Events = new EventAggregator();
            Parameters = new ParameterManager();
            IoC.Register<IEventAggregator>(Events);
            IoC.Register<IParameterManager>(Parameters);
            RecipeFolder = Path.Combine(Path.GetTempPath(), "WaferCalibrationTests", Guid.NewGuid().ToString("N"), "ProductA");
        }

        public EventAggregator Events { get; }

        public ParameterManager Parameters { get; }

        public string RecipeFolder { get; }

        public void Dispose()
        {
            if (Directory.Exists(Path.GetDirectoryName(RecipeFolder)))
            {
                Directory.Delete(Path.GetDirectoryName(RecipeFolder), true);
            }
        }
    }
}
