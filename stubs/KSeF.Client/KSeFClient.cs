// Replacement for the KSeF.Client library: the KSeF and sign-in clients, over HTTP JSON.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.BatchSession;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeF.Client.Core.Models.Sessions.OnlineSession.Send;
using KSeF.Client.DI;

namespace KSeF.Client.Clients
{
    public class KSeFClient : IKSeFClient, IAuthorizationClient
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

        private readonly HttpClient http;
        private readonly KSeFClientOptions options;

        public KSeFClient(HttpClient http, KSeFClientOptions options)
        {
            this.http = http;
            this.options = options;
        }

        /// <summary>
        /// Sends one call to the address under BaseUrl. A reply other than 2xx throws an
        /// HttpRequestException that carries the status code and the reply's text.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string token, HttpContent content, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, new Uri(path.Contains("://") ? path : options.BaseUrl.TrimEnd('/') + "/" + path)) { Content = content };
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            foreach (var header in options.CustomHeaders ?? new Dictionary<string, string>()) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            var response = await http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new HttpRequestException($"[{(int)response.StatusCode}] {body}", null, response.StatusCode);
            }
            return response;
        }

        public async Task<T> CallAsync<T>(HttpMethod method, string path, string token, object body = null, CancellationToken cancellationToken = default)
        {
            var response = await SendAsync(method, path, token, body == null ? null : JsonContent.Create(body, body.GetType(), options: Json), cancellationToken);
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }

        public Task<AuthenticationChallengeResponse> GetAuthChallengeAsync(CancellationToken cancellationToken = default)
            => CallAsync<AuthenticationChallengeResponse>(HttpMethod.Post, "v2/auth/challenge", null, null, cancellationToken);

        public async Task<SignatureResponse> SubmitXadesAuthRequestAsync(string signedXml, bool verifyCertificateChain = false, CancellationToken cancellationToken = default)
        {
            var response = await SendAsync(HttpMethod.Post, $"v2/auth/xades-signature?verifyCertificateChain={verifyCertificateChain.ToString().ToLowerInvariant()}", null,
                new StringContent(signedXml, Encoding.UTF8, "application/xml"), cancellationToken);
            return await response.Content.ReadFromJsonAsync<SignatureResponse>(Json, cancellationToken);
        }

        public Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken cancellationToken = default)
            => CallAsync<AuthStatus>(HttpMethod.Get, $"v2/auth/{referenceNumber}", authenticationToken, null, cancellationToken);

        public Task<AuthenticationOperationStatusResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken cancellationToken = default)
            => CallAsync<AuthenticationOperationStatusResponse>(HttpMethod.Post, "v2/auth/token/redeem", authenticationToken, null, cancellationToken);

        public Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(OpenOnlineSessionRequest request, string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<OpenOnlineSessionResponse>(HttpMethod.Post, "v2/sessions/online", accessToken, request, cancellationToken);

        public Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<SendInvoiceResponse>(HttpMethod.Post, $"v2/sessions/online/{sessionReferenceNumber}/invoices", accessToken, request, cancellationToken);

        public Task<SessionStatusResponse> GetSessionStatusAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<SessionStatusResponse>(HttpMethod.Get, $"v2/sessions/{sessionReferenceNumber}", accessToken, null, cancellationToken);

        public Task<SessionInvoicesResponse> GetSessionInvoicesAsync(string sessionReferenceNumber, string accessToken, int pageSize = 10, CancellationToken cancellationToken = default)
            => CallAsync<SessionInvoicesResponse>(HttpMethod.Get, $"v2/sessions/{sessionReferenceNumber}/invoices?pageSize={pageSize}", accessToken, null, cancellationToken);

        public Task<SessionInvoicesResponse> GetSessionFailedInvoicesAsync(string sessionReferenceNumber, string accessToken, int pageSize = 10, CancellationToken cancellationToken = default)
            => CallAsync<SessionInvoicesResponse>(HttpMethod.Get, $"v2/sessions/{sessionReferenceNumber}/invoices/failed?pageSize={pageSize}", accessToken, null, cancellationToken);

        public Task CloseOnlineSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default)
            => SendAsync(HttpMethod.Post, $"v2/sessions/online/{sessionReferenceNumber}/close", accessToken, null, cancellationToken);

        public Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int pageOffset = 0, int pageSize = 10, CancellationToken cancellationToken = default)
            => CallAsync<PagedInvoiceResponse>(HttpMethod.Post, $"v2/invoices/query/metadata?pageOffset={pageOffset}&pageSize={pageSize}", accessToken, filters, cancellationToken);

        public async Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken cancellationToken = default)
        {
            var response = await SendAsync(HttpMethod.Get, $"v2/invoices/ksef/{ksefNumber}", accessToken, null, cancellationToken);
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
    
        public Task<RefreshTokenResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
            => CallAsync<RefreshTokenResponse>(HttpMethod.Post, "v2/auth/token/refresh", refreshToken, null, cancellationToken);

        public Task<OpenBatchSessionResponse> OpenBatchSessionAsync(OpenBatchSessionRequest request, string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<OpenBatchSessionResponse>(HttpMethod.Post, "v2/sessions/batch", accessToken, request, cancellationToken);

        /// <summary>Uploads one encrypted part to the address that the opened session gave for it.</summary>
        public Task SendBatchPartAsync(PartUploadRequest part, byte[] content, CancellationToken cancellationToken = default)
            => SendAsync(new HttpMethod(part.Method), part.Url, null, new ByteArrayContent(content), cancellationToken);

        public Task CloseBatchSessionAsync(string sessionReferenceNumber, string accessToken, CancellationToken cancellationToken = default)
            => SendAsync(HttpMethod.Post, $"v2/sessions/batch/{sessionReferenceNumber}/close", accessToken, null, cancellationToken);

        public Task<OperationResponse> ExportInvoicesAsync(InvoiceExportRequest request, string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<OperationResponse>(HttpMethod.Post, "v2/invoices/exports", accessToken, request, cancellationToken);

        public Task<InvoiceExportStatusResponse> GetInvoiceExportStatusAsync(string referenceNumber, string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<InvoiceExportStatusResponse>(HttpMethod.Get, $"v2/invoices/exports/{referenceNumber}", accessToken, null, cancellationToken);

        public async Task<byte[]> DownloadPackagePartAsync(InvoicePackagePart part, CancellationToken cancellationToken = default)
        {
            var response = await SendAsync(new HttpMethod(part.Method), part.Url, null, null, cancellationToken);
            return await response.Content.ReadAsByteArrayAsync(cancellationToken);
        }

        public Task<PermissionsResponse> GetContextPermissionsAsync(string accessToken, CancellationToken cancellationToken = default)
            => CallAsync<PermissionsResponse>(HttpMethod.Get, "v2/permissions", accessToken, null, cancellationToken);
    }
}
