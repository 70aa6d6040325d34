using System;

namespace Api.Client
{
    internal static class ApiConfig
    {
        /// <summary>
        /// The setting API_BASE_URL, ending in a slash so relative paths resolve under it.
        /// </summary>
        public static string api_base_url()
        {
            return Environment.GetEnvironmentVariable("API_BASE_URL");
        }

        /// <summary>
        /// The product token of the User-Agent header.
        /// </summary>
        public static string platform_name()
        {
            return "ElectronService";
        }
    }
}
