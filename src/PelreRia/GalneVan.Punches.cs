using System.ServiceProcess;

namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        private void ProcessRawPunches()
        {
            WriteErrorToEventLog("CollectRawData", "ProcessRawPunches: not joined yet");
        }
    }
}
