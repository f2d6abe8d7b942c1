/*
 * Holds the API host settings and the relative endpoint paths that ApiHelper resolves against its
 * base address.
 */
namespace DralaRel.Models.Constants
{
    public static class GlobalConstants
    {
        /// <summary>
        /// BaseUrl and ApiUrl are mutable statics, not constants. They must be set before
        /// ApiHelper's first request, which uses ApiUrl for the base address and BaseUrl for the
        /// Origin header.
        /// </summary>
        public static string BaseUrl;
        public static string ApiUrl;
        public const string ApiPrefix = "https://apiv1";
        public const string ApiVersion = "v1";
        /// <summary>
        /// ApiHelper looks for this text inside a GET url to decide whether to add the Origin
        /// header.
        /// </summary>
        public const string ExchangeApiUrl = "game_9w/launch";
        public const string LogCrashReport = "app/crash_report/log";
        public const string InsertAppAnalytics = "app/app_analytics/insert";
        public const string UpdateAppUserStatistics = "app/users_statistics/update";
        public const string InsertAppDeviceToken = "app/device_token/insert";
        public const string CheckLatestAppVersion = "app/check_latest_app_version";
        public const string CheckUserBiometricsEnabled = "users/check_biometrics_enabled";
        public const string RefreshToken = "account/refresh_token";
        public const string ExchangeUrl = "exchange/Wickets9";
    }
}
