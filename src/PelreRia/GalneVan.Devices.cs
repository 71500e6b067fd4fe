using System.ServiceProcess;

namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        private void CollectDevicePunches()
        {
            WriteErrorToEventLog("CollectRawData", "CollectDevicePunches: not joined yet");
        }
    }
}
