/*
 * Declares the service contract: a cancellable work entry point, retrieval of invoice summaries
 * for a company and subject type using access and refresh tokens, and certificate-based
 * authentication for a tax ID.
 */
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using Ksp.KSeFClient.Model;
using System.Security.Cryptography.X509Certificates;

namespace Ksp.KSeFClient.Core
{
    public interface IKspKSeFService
    {
        Task DoWork(CancellationToken cancellationToken);

        Task<List<InvoiceSummary>> GetInvoices(Company company, string accessToken, TokenInfo refreshToken, InvoiceSubjectType subjectType, CancellationToken cancellationToken);

        Task<AuthenticationOperationStatusResponse> Authenticate(string taxId, X509Certificate2 certificate);
    }
}
