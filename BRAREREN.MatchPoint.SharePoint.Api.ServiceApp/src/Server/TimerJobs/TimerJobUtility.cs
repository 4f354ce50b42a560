/*
 * Deletes the timer job definitions whose title starts with any of the given prefixes, across
 * every web application of every SPWebService in the local farm. The walk runs with elevated
 * privileges and has a try/catch at each level. A failure with one definition or one web
 * application is therefore logged, and the walk goes on with the next one. Whatever escapes the
 * whole walk is caught and logged at the outer level, so the method does not throw to its caller.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using System;
    using System.Linq;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    public static class TimerJobUtility
    {
        /// <summary>
        /// Since there can be stale provisioning jobs left, which have been removed from the tenant database, this method is used to clean up the stale provisioning jobs before deleting a tenant.
        /// </summary>
        public static void DeleteJobsByPrefixes(params string[] prefixes)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    foreach (var webService in SPFarm.Local.Services.OfType<SPWebService>())
                    {
                        try
                        {
                            foreach (var webApp in webService.WebApplications)
                            {
                                try
                                {
                                    // The definitions are copied first, since deleting while
                                    // enumerating JobDefinitions throws.
                                    foreach (var jobDefinition in webApp.JobDefinitions.ToList())
                                    {
                                        try
                                        {
                                            // A title matches if it starts with any prefix; for
                                            // example, the prefixes
                                            // "BRAREREN.MatchPoint.Provisioning-" and
                                            // "BRAREREN.MatchPoint.Metadata-" match
                                            // "BRAREREN.MatchPoint.Metadata-42". With no prefixes,
                                            // Any is false for every title and nothing is deleted.
                                            if (prefixes.Any(prefix => jobDefinition.Title.StartsWith(prefix)))
                                            {
                                                Logger.Trace(Logger.Category.Server, $"Deleting JobDefinition with title {jobDefinition.Title}.");
                                                jobDefinition.Delete();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure on one definition is logged, and the loop
                                            // moves on to the next definition of the same web
                                            // application.
                                            Logger.Error(Logger.Category.Server,
                                                $"Exception thrown in {nameof(DeleteJobsByPrefixes)} while iterating through the SPJobDefinitions of the SPWebApplication: '{webApp.Name}'.", ex);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Reached when listing this web application's definitions
                                    // fails; the next web application is still tried.
                                    Logger.Error(Logger.Category.Server, $"Exception thrown in {nameof(DeleteJobsByPrefixes)} while iterating through the web applications of the SPWebService: {webService.Name}.", ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reached when enumerating this service's web applications fails; the
                            // loop then goes on to the next web service.
                            Logger.Error(Logger.Category.Server, $"Exception thrown in {nameof(DeleteJobsByPrefixes)} while iterating through the SPWebServices of the local SPFarm.", ex);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, and the method returns normally.
                Logger.Error(Logger.Category.Server, $"Exception thrown in {nameof(DeleteJobsByPrefixes)} while trying to delete the provisioning jobs left.", e.Message);
            }
        }
    }
}
