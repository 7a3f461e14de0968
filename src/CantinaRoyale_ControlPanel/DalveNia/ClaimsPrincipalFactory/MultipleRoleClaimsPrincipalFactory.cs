/*
 * Builds the signed-in user's claims principal with the base factory, then rewrites every account
 * property that arrived as a JSON array into several claims of the same type, one per element.
 * This lets a list such as several roles be read as separate claims. Properties that are not
 * JsonElement arrays are left as the base factory made them.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication.Internal;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;

namespace DalveNia.ClaimsPrincipalFactory;

public class MultipleRoleClaimsPrincipalFactory<TAccount> : AccountClaimsPrincipalFactory<TAccount>
    where TAccount : RemoteUserAccount
{
    public MultipleRoleClaimsPrincipalFactory(IAccessTokenProviderAccessor accessor)
        : base(accessor)
    {
    }

    public override async ValueTask<ClaimsPrincipal> CreateUserAsync(
        TAccount account,
        RemoteAuthenticationUserOptions options)
    {
        var user = await base.CreateUserAsync(account, options);
        var claimsIdentity = (ClaimsIdentity)user.Identity!;

        if (account != null)
        {
            MapArrayClaimsToMultipleSeparateClaims(account, claimsIdentity);
        }

        return user;
    }

    private static void MapArrayClaimsToMultipleSeparateClaims(TAccount account, ClaimsIdentity claimsIdentity)
    {
        var additionalProperties = account.AdditionalProperties;

        foreach (var prop in additionalProperties)
        {
            var key = prop.Key;
            var value = prop.Value;

            if (value is JsonElement { ValueKind: JsonValueKind.Array } element)
            {
                // The first claim with this key, which holds the whole array as one value, is
                // removed before the elements are added, so the combined value and the separate
                // values do not sit side by side.
                claimsIdentity.RemoveClaim(claimsIdentity.FindFirst(prop.Key));
                var claims = element.EnumerateArray()
                    .Select(x => new Claim(prop.Key, x.ToString()));

                claimsIdentity.AddClaims(claims);
            }
        }
    }
}
