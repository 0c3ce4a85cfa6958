/*
 * Holds the device's connection settings, starting from an empty socket configuration.
 */
using Aurora.Api;
using Aurora.Api.Devices;


namespace AuroraLBAD
{
    /// <summary>
    /// LBAD Config 클래스
    /// </summary>
    public class LBADConfig : IDeviceConfig
    {
        public IConnConfig ConnConfig { get; set; }

        public LBADConfig()
        {
            ConnConfig = new SocketConnConfig();
        }
    }
}
