// Stand-in for the host equipment framework (Aurora.Api): only the members this project calls.
using System;
using Aurora.Api.Devices;

namespace Aurora.Api
{
    /// <summary>Host's device base: the host sets Simulation before it creates devices.</summary>
    public abstract class Device
    {
        public static bool Simulation { get; set; }

        public string DeviceId { get; set; }
        public bool IsSimul { get; } = Simulation;
        public bool IsActivated { get; private set; }

        protected abstract int DoActivate(IDeviceConfig config);
        protected abstract int DoDeactivate();

        public int Activate(IDeviceConfig config)
        {
            int result = DoActivate(config);
            IsActivated = result == 0;
            return result;
        }

        public int Deactivate()
        {
            int result = DoDeactivate();
            IsActivated = false;
            return result;
        }
    }

    public class Logger
    {
        readonly string _name;

        public Logger(string name) { _name = name; }

        public void I(string message, string method) => Write("I", message, method);
        public void E(string message, string method) => Write("E", message, method);

        void Write(string level, string message, string method) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {_name}.{method}: {message}");
    }
}
