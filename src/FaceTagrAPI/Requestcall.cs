/*
 * Carries one request's fields as plain strings with no parsing or checks, so the times, hash key
 * and version number arrive as unvalidated text.
 */
namespace FaceTagrAPI
{
    public class Requestcall
    {
        public string clientID { get; set; }
        public string requestID { get; set; }
        public string sysutcTime { get; set; }
        public string hashKey { get; set; }
        public string collectionName { get; set; }
        public string fromdateTime { get; set; }
        public string toDateTime { get; set; }
        public string tagNames { get; set; }
        public string VersionNumber { get; set; }
    }
}
