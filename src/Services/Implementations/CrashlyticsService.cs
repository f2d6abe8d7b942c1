/*
 * Log records an exception in Firebase Crashlytics. UpdateDataBase posts a report as JSON to the
 * crash-report endpoint through an ApiHelper of its own.
 */
using System.Net.Http;
using Firebase.Crashlytics;
using DralaRel.Helper;
using DralaRel.Models.Constants;
using DralaRel.Models.Request;

namespace DralaRel.Services.Implementations;

public class CrashlyticsService
{
    private readonly ApiHelper _apiHelper;

    public CrashlyticsService()
    {
        _apiHelper = new ApiHelper(new HttpClient());
    }

    public void Log(Exception ex)
    {
        FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(ex));
    }
    
    public async Task UpdateDataBase(LogCrashReport request)
    {
        try
        {
            await _apiHelper.PostAsync(GlobalConstants.LogCrashReport, Newtonsoft.Json.JsonConvert.SerializeObject(request), "");
        }
        catch (Exception e)
        {
            // A failed post is recorded in Crashlytics instead of propagating to the caller.
            FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(e));
        }
    }
}
