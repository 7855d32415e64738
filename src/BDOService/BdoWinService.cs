using System.ServiceProcess;

namespace BDOService
{
    /// <summary>
    /// The Windows service that the service manager runs: it starts the polling timer on start
    /// and stops it on stop.
    /// </summary>
    public class BdoWinService : ServiceBase
    {
        /// <summary>Seconds between two scans of the monitored folder.</summary>
        public const int Interval = 10;

        public BdoWinService()
        {
            ServiceName = "BDOService";
        }

        protected override void OnStart(string[] args)
        {
            BdoTimer.createTimer(Interval);
        }

        protected override void OnStop()
        {
            BdoTimer.stopTimer();
        }

        static void Main()
        {
            ServiceBase.Run(new BdoWinService());
        }
    }
}
