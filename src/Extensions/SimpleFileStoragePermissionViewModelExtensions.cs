/*
 * Helpers for the permissions view model: one enforces that the request holds the model's
 * authentication id, the others fill the model with the authorization roles the current user may
 * pick from. Admins see every cached authorization, other users only those in their own
 * authorization context, and both lists are sorted by label with NaturalComparer and labelled with
 * their domain name.
 */
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;
using QuaraNo.Cms.Extensions.RequestContext;
using QuaraNo.Cms.FileStorage.Api.Common;

namespace QuaraNo.Cms.FileStorage.Api.Extensions
{
    public static class SimpleFileStoragePermissionViewModelExtensions
    {
        /// <summary>
        /// No authentication id on the model means no check; otherwise a request lacking that
        /// authorization gets NotAuthorizedException.
        /// </summary>
        public static void ValidateAuthorized(this SimpleFileStoragePermissionsViewModel model, CmsRequestContext request)
        {
            if (model.FkAuthentication.HasValue)
            {
                if (request.IsAuthorized(model.FkAuthentication.Value) == false)
                {
                    throw new NotAuthorizedException();
                }
            }
        }

        public static void SetAuthorizationRoles(this SimpleFileStoragePermissionsViewModel model, CmsRequestContext requestContext)
        {
            model.Roles = GetAuthorizationsRoles(requestContext);
        }

        public static List<SimplePermissionsAuthorizationRoleModel> GetAuthorizationsRoles(this CmsRequestContext requestContext)
        {
            var domainCache = requestContext.DomainCache();
            // Domain id to name lookup, used only to suffix each role label.
            var domains = domainCache.ToDictionary(d => d.Id, d => d.Name);

            // Admins get the full authorization cache, not just their own grants.
            if (requestContext.IsAdmin())
            {
                return requestContext.GetService<EntityCollectionCache<AuthorizationEntity>>().Collection
                    .OrderBy(a => a.Label, new NaturalComparer())
                    .Select(auth => {
                        var domain = auth.FkDomain == null
                            ? null
                            : domains.GetValueOrDefault(auth.FkDomain.GetValueOrDefault());

                            // A missing or unknown domain shows as "???", e.g. an authorization
                            // labelled "Editors" without a domain becomes "Editors (???)".
                            return new SimplePermissionsAuthorizationRoleModel {
                                Id = auth.Id,
                                Label = auth.Label + " (" + (domain ?? "???") + ")",
                                FkDomain = auth.FkDomain
                            };
                        }
                    )
                    .ToList();
            }

            // Non-admins see only authorizations from their own authorization context, labelled
            // the same way.
            return requestContext.AuthorizationContext().Authorizations()
                .OrderBy(a => a.Label, new NaturalComparer())
                .Select(auth => {
                    var domain = auth.FkDomain == null
                        ? null
                        : domains.GetValueOrDefault(auth.FkDomain.GetValueOrDefault());

                        return new SimplePermissionsAuthorizationRoleModel {
                            Id = auth.Id,
                            Label = auth.Label + " (" + (domain ?? "???") + ")",
                            FkDomain = auth.FkDomain
                        };
                    }
                )
                .ToList();
        }
    }
}
