/*
 * Records whether an export was truncated and its last permanent-storage date.
 */
namespace Ksp.KSeFClient.Model
{

    public class ExportInvoiceResult
    {
        public bool IsTruncated { get; set; } = false;

        public DateTime? LastPermanentStorageDate { get; set; } = null;
    }
}
