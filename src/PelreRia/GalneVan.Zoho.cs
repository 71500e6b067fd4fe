using System.ServiceProcess;

namespace PelreRia
{
    // The host of the Zoho classes (namespace RenvelioCollectRawConsole) in the collection cycle.
    public partial class GalneVan : ServiceBase
    {
        private void CollectZohoPunches()
        {
            WriteErrorToEventLog("Zoho", "CollectZohoPunches: not joined yet");
        }

        private void PostToZoho()
        {
            WriteErrorToEventLog("Zoho", "PostToZoho: not joined yet");
        }
    }
}
