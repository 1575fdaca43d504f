using System;
using Sarah;

namespace Galviren
{
    /// <summary>
    /// Runs a SarahJob that came through a comm server (HTTP, Pom) as the MSS hub does:
    /// "SendXml" (or no name) runs the job on its device, "TestServer" tests the device,
    /// "GetServerAppVersion" gives the version. Errors are thrown.
    /// </summary>
    public static class SarahJobRunner
    {
        public static SarahJob Run(SarahJob job, CommServerType source)
        {
            if (job == null)
                throw new Tools.MessageException("No job.");
            var answer = new SarahJob { TaskGuid = job.TaskGuid, CommandName = job.CommandName };
            if (job.JobData != null)
                job.JobData.SourceServerType = source;
            switch (job.CommandName ?? "SendXml")
            {
                case "SendXml":
                    answer.ServerAnswer = POSServerBase.JobExecute(job.JobData, null, true);
                    break;
                case "TestServer":
                    answer.ServerState = POSServerBase.TestServerDevice(job.JobData, true);
                    break;
                case "GetServerAppVersion":
                    answer.ServerState = new ServerState(GlobalSarah.SarahShortVersion) { DeviceType = DeviceType.None, ServerVersion = GlobalSarah.SarahVersion };
                    break;
                default:
                    throw new Tools.MessageException(string.Format("Unknown command name {0}.", job.CommandName));
            }
            return answer;
        }
    }
}
