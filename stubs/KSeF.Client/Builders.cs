// Replacement for the KSeF.Client library: the request builders that the programs call.
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeF.Client.Core.Models.Sessions.OnlineSession.Send;

namespace KSeF.Client.Api.Builders.Auth
{
    public class AuthTokenRequestBuilder
    {
        private readonly AuthenticationTokenRequest request = new AuthenticationTokenRequest();

        public static AuthTokenRequestBuilder Create() => new AuthTokenRequestBuilder();

        public AuthTokenRequestBuilder WithChallenge(string challenge) { request.Challenge = challenge; return this; }

        public AuthTokenRequestBuilder WithContext(AuthenticationTokenContextIdentifierType type, string value)
        {
            request.ContextIdentifierType = type;
            request.ContextIdentifierValue = value;
            return this;
        }

        public AuthTokenRequestBuilder WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum type) { request.SubjectIdentifierType = type; return this; }

        public AuthenticationTokenRequest Build() => request;
    }
}

namespace KSeF.Client.Api.Builders.Online
{
    public class OpenOnlineSessionRequestBuilder
    {
        private readonly OpenOnlineSessionRequest request = new OpenOnlineSessionRequest();

        public static OpenOnlineSessionRequestBuilder Create() => new OpenOnlineSessionRequestBuilder();

        public OpenOnlineSessionRequestBuilder WithFormCode(string systemCode, string schemaVersion, string value)
        {
            request.FormCode = new FormCode { SystemCode = systemCode, SchemaVersion = schemaVersion, Value = value };
            return this;
        }

        public OpenOnlineSessionRequestBuilder WithEncryption(string encryptedSymmetricKey, string initializationVector)
        {
            request.Encryption = new EncryptionInfo { EncryptedSymmetricKey = encryptedSymmetricKey, InitializationVector = initializationVector };
            return this;
        }

        public OpenOnlineSessionRequest Build() => request;
    }

    public class SendInvoiceOnlineSessionRequestBuilder
    {
        private readonly SendInvoiceRequest request = new SendInvoiceRequest();

        public static SendInvoiceOnlineSessionRequestBuilder Create() => new SendInvoiceOnlineSessionRequestBuilder();

        public SendInvoiceOnlineSessionRequestBuilder WithInvoiceHash(string hash, long size) { request.InvoiceHash = hash; request.InvoiceSize = size; return this; }

        public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentHash(string hash, long size) { request.EncryptedInvoiceHash = hash; request.EncryptedInvoiceSize = size; return this; }

        public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentContent(string base64) { request.EncryptedInvoiceContent = base64; return this; }

        public SendInvoiceOnlineSessionRequestBuilder WithOfflineMode(bool offline) { request.OfflineMode = offline; return this; }

        public SendInvoiceRequest Build() => request;
    }
}
