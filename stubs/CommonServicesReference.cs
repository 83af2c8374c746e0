// STAND-IN for the maker's shared library (SollaRo.CommonServicesReference), which is not to be had here:
// only the types that the library uses, written from its calls.
using Microsoft.WindowsAzure.Storage.Table;

namespace SollaRo.CommonServicesReference.AzureEntities
{
    /// <summary>A row of the AppUsageTracking table.</summary>
    public class AppUsageActivityEntity : TableEntity
    {
        public string TenantDomain { get; set; }
        public string SharePointUrl { get; set; }
        public string Application { get; set; }
        public string IpAddress { get; set; }
        public string Method { get; set; }
        public string User { get; set; }
        public string ClientType { get; set; }
        public string DataSource { get; set; }
        public string AppVersion { get; set; }
        public string XPMKey { get; set; }
    }

    /// <summary>A row of the AppErrorTracking table.</summary>
    public class AppErrorEntity : AppUsageActivityEntity
    {
        public string Error { get; set; }
    }
}

namespace SollaRo.CommonServicesReference.CommonClasses
{
    /// <summary>A client of the maker's; the library sets only its Title.</summary>
    public class Client
    {
        public string Title { get; set; }
    }
}
