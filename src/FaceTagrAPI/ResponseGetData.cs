/*
 * Root wraps a numeric request ID, status code and message around a list of ResponseData entries.
 */
using System.Collections.Generic;
using System.Web;

namespace FaceTagrAPI
{
    public class ResponseData
    {
        public string Name { get; set; }
        public string StudentID { get; set; }
        /// <summary>
        /// Times stay strings, and nothing here keeps this list and ZoneName the same length.
        /// </summary>
        public List<string> MatchedDateTime { get; set; }
        public List<string> ZoneName { get; set; }
    }

    public class Root
    {
        public int RequestID { get; set; }
        public int Status { get; set; }
        public string ResponseMessage { get; set; }
        public List<ResponseData> ResponseData { get; set; }
    }
}
