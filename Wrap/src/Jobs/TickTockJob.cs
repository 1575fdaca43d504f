/*
 * Quartz job that counts its runs in the job data map. Each run reads Counter, logs the
 * incremented value, waits 15 seconds and stores it back. The attributes keep runs from
 * overlapping and persist the map between runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Microsoft.Extensions.Logging;
namespace Wrap.Jobs
{
    [DisallowConcurrentExecution]
    [PersistJobDataAfterExecution]
    public class TickTockJob : IJob
    {
        public static readonly JobKey Key = new("TickTockJob", "system");

        private readonly ILogger<TickTockJob> _logger;

        public TickTockJob(ILogger<TickTockJob> logger)
        {
            _logger = logger;
        }

        public async Task Execute(IJobExecutionContext ctx)
        {
            // test Max retries
            if (ctx.RefireCount > 10)
                return;

            try
            {
                var map = ctx.JobDetail.JobDataMap;
                int count = map.ContainsKey("Counter") ? map.GetInt("Counter") : 0;
                count++;

                _logger.LogInformation("{Job} tick count={Count}", nameof(TickTockJob), count);

                await Task.Delay(15_000, ctx.CancellationToken);

                // Stored only after the delay, so a run cancelled while waiting leaves Counter
                // unchanged; for example, 4 is read and 5 is logged and stored.
                map.Put("Counter", count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Job} error", nameof(TickTockJob));
                // false tells Quartz not to refire the job at once.
                throw new JobExecutionException(ex.Message, ex, false);
            }
        }

    }
}
