namespace MellaTor.CommonDotNET
{
    /// <summary>
    /// The addresses of the maker's web services, all under the ServiceURIRootPath setting.
    /// </summary>
    public class WebsiteURISettingProvider
    {
        public string ServiceURIRootPath
        {
            get { return IdVaultCore.Properties.Settings.Default.ServiceURIRootPath; }
        }

        public string GetLoggingHostUrl()
        {
            return ServiceURIRootPath;
        }

        public string GetPSRURL()
        {
            return ServiceURIRootPath + IdVaultCore.Properties.Settings.Default.ProblemSiteReportServiceUrl;
        }
    }
}
