// Stand-in for the sign-in service (Azure.Identity): a ClientSecretCredential that hands out a token to any app registration.
using Azure.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Azure.Identity
{
    public class ClientSecretCredential : TokenCredential
    {
        public ClientSecretCredential(string tenantId, string clientId, string clientSecret)
        {
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new AccessToken(Guid.NewGuid().ToString(), DateTimeOffset.Now.AddHours(1));
        }

        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new ValueTask<AccessToken>(GetToken(requestContext, cancellationToken));
        }
    }
}
