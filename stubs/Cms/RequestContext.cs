// Plain stand-in for the CMS framework's request context (QuaraNo.Cms): the account of a request, the
// authorization rows it holds, the host's services and its log.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Entities;

namespace QuaraNo.Cms
{
    public class Account
    {
        public uint Id { get; set; }
    }

    public class CmsRequestContext
    {
        private readonly List<AuthorizationEntity> authorizations;
        private readonly IServiceProvider services;
        private readonly ILogger logger;

        public CmsRequestContext(Account account, IEnumerable<AuthorizationEntity> authorizations, IServiceProvider services = null, ILogger logger = null)
        {
            Account = account;
            this.authorizations = authorizations.ToList();
            this.services = services;
            this.logger = logger;
        }

        public Account Account { get; }

        /// <summary>
        /// True when the account holds an authorization whose Role is the name of one of the roles.
        /// </summary>
        public bool IsAuthorized(params CmsAuthorizationRoles[] roles)
            => authorizations.Any(a => roles.Any(r => a.Role == r.ToString()));

        public bool IsAuthorized(uint authorizationId) => authorizations.Any(a => a.Id == authorizationId);

        public T GetService<T>() => (T)services?.GetService(typeof(T));

        public CmsAuthorizationContext AuthorizationContext() => new(authorizations);

        public CmsLogging Logging() => new(logger);
    }

    public class CmsOnlineRequestContext : CmsRequestContext
    {
        public CmsOnlineRequestContext(Account account, IEnumerable<AuthorizationEntity> authorizations, HttpResponse response, IServiceProvider services = null, ILogger logger = null)
            : base(account, authorizations, services, logger)
        {
            Response = response;
        }

        public HttpResponse Response { get; }
    }

    public class CmsAuthorizationContext
    {
        private readonly List<AuthorizationEntity> authorizations;

        internal CmsAuthorizationContext(List<AuthorizationEntity> authorizations) => this.authorizations = authorizations;

        public IEnumerable<AuthorizationEntity> Authorizations() => authorizations;
    }

    public class CmsLogging
    {
        private readonly ILogger logger;

        internal CmsLogging(ILogger logger) => this.logger = logger;

        public void Log(CmsRequestContext requestContext, string source, string text)
            => logger?.LogInformation("{Source} (account {Account}): {Text}", source, requestContext.Account?.Id, text);
    }

    public class CmsApplicationInfo
    {
        public string PrivateStoragePath { get; set; }
    }

    public class TemporaryUploadedFileModel
    {
        public string Filename { get; set; }
        public string Mimetype { get; set; }
        public FileInfo File { get; set; }
    }

    public class AutoloadModel<TFilter>
    {
    }
}

namespace QuaraNo.Cms.Extensions.RequestContext
{
    public static class CmsRequestContextExtensions
    {
        public static bool IsAdmin(this CmsRequestContext requestContext)
            => requestContext.IsAuthorized(CmsAuthorizationRoles.SystemAdmin, CmsAuthorizationRoles.SuperAdmin);

        public static IEnumerable<DomainEntity> DomainCache(this CmsRequestContext requestContext)
            => new EntityCollectionCache<DomainEntity>().Collection;
    }
}

namespace QuaraNo.Cms.Authentication
{
    public enum CmsAuthorizationRoles
    {
        SystemAdmin,
        SuperAdmin
    }

    public class NotAuthorizedException : Exception
    {
    }
}

namespace QuaraNo.Cms.Session
{
    public interface ISessionHelper
    {
        SessionProvider SessionProvider { get; }
    }

    public class SessionProvider
    {
        public Account SystemAccount { get; init; }
    }

    public class SessionHelper : ISessionHelper
    {
        public SessionHelper(Account systemAccount) => SessionProvider = new SessionProvider { SystemAccount = systemAccount };

        public SessionProvider SessionProvider { get; }
    }
}

namespace QuaraNo.Cms.Html
{
    public class AutoLoadMoreTemplateItemModel
    {
    }
}
