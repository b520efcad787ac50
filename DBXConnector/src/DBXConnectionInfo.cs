/*
 * Plain settings holder for a base URL, a personal access token and a list of catalog names; all
 * three start null.
 */
using System.Collections.Generic;

namespace DBXConnector
{
    public class DBXConnectionInfo
    {
        public string BaseUrl { get; set; }
        public string PersonalAccessToken { get; set; }
        public List<string> UnityCatalogs { get; set; }
    }
}
