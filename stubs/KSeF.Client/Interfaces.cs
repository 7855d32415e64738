// Replacement for the KSeF.Client library: the client and service interfaces that the programs call.
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.BatchSession;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeF.Client.Core.Models.Sessions.OnlineSession.Send;

namespace KSeF.Client.Core.Interfaces.Clients
{
    public interface IKSeFClient
    {
        Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default);
        Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default);
        Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<SessionStatusResponse> GetSessionStatusAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<SessionInvoicesResponse> GetSessionInvoicesAsync(string sessionReferenceNumber, string accessToken, int pageSize = 10, CancellationToken cancellationToken = default);
        Task<SessionInvoicesResponse> GetSessionFailedInvoicesAsync(string sessionReferenceNumber, string accessToken, int pageSize = 10, CancellationToken cancellationToken = default);
        Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int pageOffset = 0, int pageSize = 10, CancellationToken cancellationToken = default);
        Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<OpenBatchSessionResponse> OpenBatchSessionAsync(OpenBatchSessionRequest request, string accessToken, CancellationToken cancellationToken = default);
        Task SendBatchPartAsync(PartUploadRequest part, byte[] content, CancellationToken cancellationToken = default);
        Task CloseBatchSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<OperationResponse> ExportInvoicesAsync(InvoiceExportRequest request, string accessToken, CancellationToken cancellationToken = default);
        Task<InvoiceExportStatusResponse> GetInvoiceExportStatusAsync(string referenceNumber, string accessToken, CancellationToken cancellationToken = default);
        Task<byte[]> DownloadPackagePartAsync(InvoicePackagePart part, CancellationToken cancellationToken = default);
        Task<PermissionsResponse> GetContextPermissionsAsync(string accessToken, CancellationToken cancellationToken = default);
    }

    public interface IAuthorizationClient
    {
        Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, bool verifyCertificateChain = false, CancellationToken cancellationToken = default);
        Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default);
        Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default);
        Task<RefreshTokenResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
    }
}

namespace KSeF.Client.Core.Interfaces.Services
{
    public interface ICryptographyService
    {
        Task WarmupAsync(CancellationToken cancellationToken = default);
        EncryptionData GetEncryptionData();
        byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv);
        byte[] DecryptBytesWithAES256(byte[] content, byte[] key, byte[] iv);
        FileMetadata GetMetaData(byte[] content);
    }
}
