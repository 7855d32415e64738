// Replacement for the KSeF.Client library: the models that the programs read and send.
using System.Text.Json.Serialization;

namespace KSeF.Client.Core.Models
{
    public class StatusInfo
    {
        public int Code { get; set; }
        public string Description { get; set; }
    }

    public class FileMetadata
    {
        public string HashSHA { get; set; }
        public long FileSize { get; set; }
    }

    public class EncryptionInfo
    {
        public string EncryptedSymmetricKey { get; set; }
        public string InitializationVector { get; set; }
    }

    public class EncryptionData
    {
        public byte[] CipherKey { get; set; }
        public byte[] CipherIv { get; set; }
        public EncryptionInfo EncryptionInfo { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Authorization
{
    using System.Xml.Linq;

    public enum AuthenticationTokenContextIdentifierType { Nip, InternalId, NipVatUe }

    public enum AuthenticationTokenSubjectIdentifierTypeEnum { CertificateSubject, CertificateFingerprint }

    public class AuthenticationChallengeResponse
    {
        public string Challenge { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class AuthenticationTokenRequest
    {
        public string Challenge { get; set; }
        public AuthenticationTokenContextIdentifierType ContextIdentifierType { get; set; }
        public string ContextIdentifierValue { get; set; }
        public AuthenticationTokenSubjectIdentifierTypeEnum SubjectIdentifierType { get; set; }
    }

    /// <summary>Writes the sign-in request as the XML document that is signed and sent.</summary>
    public static class AuthenticationTokenRequestSerializer
    {
        public const string Namespace = "http://ksef.mf.gov.pl/auth/token/2.0";

        public static string SerializeToXmlString(AuthenticationTokenRequest request)
        {
            XNamespace ns = Namespace;
            var subject = request.SubjectIdentifierType.ToString();
            var root = new XElement(ns + "AuthTokenRequest",
                new XElement(ns + "Challenge", request.Challenge),
                new XElement(ns + "ContextIdentifier", new XElement(ns + request.ContextIdentifierType.ToString(), request.ContextIdentifierValue)),
                new XElement(ns + "SubjectIdentifierType", char.ToLowerInvariant(subject[0]) + subject.Substring(1)));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine + root;
        }
    }

    public class TokenInfo
    {
        public string Token { get; set; }
        public DateTimeOffset ValidUntil { get; set; }
    }

    public class SignatureResponse
    {
        public string ReferenceNumber { get; set; }
        public TokenInfo AuthenticationToken { get; set; }
    }

    public class AuthStatus
    {
        public StatusInfo Status { get; set; }
    }

    public class AuthenticationOperationStatusResponse
    {
        public TokenInfo AccessToken { get; set; }
        public TokenInfo RefreshToken { get; set; }
    }

    public class RefreshTokenResponse
    {
        public TokenInfo AccessToken { get; set; }
    }

    public class PermissionsResponse
    {
        /// <summary>The names of the permissions granted in the signed-in context, e.g. InvoiceWrite.</summary>
        public List<string> Permissions { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Invoices.Common
{
    public enum InvoiceType { Vat, Zal, Kor, Roz, Upr, KorZal, KorRoz }
}

namespace KSeF.Client.Core.Models.Invoices
{
    public enum InvoiceSubjectType { Subject1, Subject2, Subject3, Subject4 }

    public enum DateType { Issue, Invoicing, PermanentStorage }

    public class DateRange
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public DateType DateType { get; set; }
    }

    public class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; }
    }

    public class Seller
    {
        public string Nip { get; set; }
        public string Name { get; set; }
    }

    public class Buyer
    {
        public string Nip { get; set; }
        public string Name { get; set; }
    }

    public class InvoiceSummary
    {
        public string KsefNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTimeOffset IssueDate { get; set; }
        public DateTimeOffset InvoicingDate { get; set; }
        public Seller Seller { get; set; }
        public Buyer Buyer { get; set; }
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string Currency { get; set; }
        public Common.InvoiceType InvoiceType { get; set; }
    }

    public class PagedInvoiceResponse
    {
        public bool HasMore { get; set; }
        public List<InvoiceSummary> Invoices { get; set; }
    }

    public class InvoiceExportRequest
    {
        public EncryptionInfo Encryption { get; set; }
        public InvoiceQueryFilters Filters { get; set; }
    }

    public class OperationResponse
    {
        public string ReferenceNumber { get; set; }
    }

    public class InvoicePackagePart
    {
        public int OrdinalNumber { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// An export's package: its encrypted zip in parts, holding the invoices and _metadata.json.
    /// IsTruncated tells that more invoices remain, from LastPermanentStorageDate on.
    /// </summary>
    public class InvoicePackage
    {
        public int InvoiceCount { get; set; }
        public bool IsTruncated { get; set; }
        public DateTimeOffset? LastPermanentStorageDate { get; set; }
        public List<InvoicePackagePart> Parts { get; set; }
    }

    public class InvoiceExportStatusResponse
    {
        public StatusInfo Status { get; set; }
        public InvoicePackage Package { get; set; }
    }
}

namespace KSeF.Client.Core.Models.QRCode
{
    public enum QRCodeContextIdentifierType { Nip, InternalId, NipVatUe, PeppolId }
}

namespace KSeF.Client.Core.Models.Sessions
{
    public enum SystemCode { FA2, FA3 }

    public static class SystemCodeHelper
    {
        /// <summary>The system code as the form code names it, e.g. "FA (3)".</summary>
        public static string GetSystemCode(SystemCode code) => $"FA ({code.ToString().Substring(2)})";
    }

    public class FormCode
    {
        public string SystemCode { get; set; }
        public string SchemaVersion { get; set; }
        public string Value { get; set; }
    }

    public class SessionStatusResponse
    {
        public StatusInfo Status { get; set; }
    }

    public class SessionInvoice
    {
        public string ReferenceNumber { get; set; }
        public string InvoiceFileName { get; set; }
        public string InvoiceNumber { get; set; }
        public string KsefNumber { get; set; }
        public DateTimeOffset InvoicingDate { get; set; }
        public StatusInfo Status { get; set; }
    }

    public class SessionInvoicesResponse
    {
        public List<SessionInvoice> Invoices { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Sessions.BatchSession
{
    public class BatchFilePart
    {
        public int OrdinalNumber { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
    }

    /// <summary>The zip of the invoices: its size and hash before encryption, and its encrypted parts.</summary>
    public class BatchFile
    {
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public List<BatchFilePart> FileParts { get; set; }
    }

    public class OpenBatchSessionRequest
    {
        public FormCode FormCode { get; set; }
        public BatchFile BatchFile { get; set; }
        public EncryptionInfo Encryption { get; set; }
        public bool OfflineMode { get; set; }
    }

    public class PartUploadRequest
    {
        public int OrdinalNumber { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
    }

    public class OpenBatchSessionResponse
    {
        public string ReferenceNumber { get; set; }
        public List<PartUploadRequest> PartUploadRequests { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Sessions.OnlineSession
{
    public class OpenOnlineSessionRequest
    {
        public FormCode FormCode { get; set; }
        public EncryptionInfo Encryption { get; set; }
    }

    public class OpenOnlineSessionResponse
    {
        public string ReferenceNumber { get; set; }
        public DateTimeOffset ValidUntil { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Sessions.OnlineSession.Send
{
    public class SendInvoiceRequest
    {
        public string InvoiceHash { get; set; }
        public long InvoiceSize { get; set; }
        public string EncryptedInvoiceHash { get; set; }
        public long EncryptedInvoiceSize { get; set; }
        public string EncryptedInvoiceContent { get; set; }
        public bool OfflineMode { get; set; }
    }

    public class SendInvoiceResponse
    {
        public string ReferenceNumber { get; set; }
    }
}
