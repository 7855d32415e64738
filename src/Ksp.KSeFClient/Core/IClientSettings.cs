/*
 * Exposes the polling interval in seconds and the maximum attempts used when waiting for batch
 * status and invoice export status.
 */
namespace Ksp.KSeFClient.Core
{
    public interface IClientSettings
    {
        int WaitForBatchStatusSleepTimeSeconds { get; }
        
        int WaitForBatchStatusMaxAttempts { get; }

        int WaitForInvoiceExportStatusSleepTimeSeconds { get; }
        
        int WaitForInvoiceExportStatusMaxAttempts { get; }
    }
}
