/*
 * The settable implementation of IClientSettings. Both waits default to a 10-second sleep and 60
 * attempts, so a wait can spend up to 600 seconds sleeping.
 */
namespace Ksp.KSeFClient.Model
{
    public class ClientSettings : Ksp.KSeFClient.Core.IClientSettings
    {

        public int WaitForBatchStatusSleepTimeSeconds { get; set; } = 10;
        
        public int WaitForBatchStatusMaxAttempts { get; set; } = 60;

        public int WaitForInvoiceExportStatusSleepTimeSeconds { get; set; } = 10;
        
        public int WaitForInvoiceExportStatusMaxAttempts { get; set; } = 60;
    }
}
