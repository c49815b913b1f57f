/*
 * Stores the tenant given to SetActualTenant; reading Current before any tenant is set throws
 * AuthenticationException, so check HasValue first.
 */
using System.Security.Authentication;

namespace Torlatro.Ingestion.Shared.Common;

public class TenantContext : ITenantContext
{
   private TenantInfo? _tenant;

   public bool HasValue => _tenant != null;

   public TenantInfo Current => _tenant ?? throw new AuthenticationException("Unknown tenant"); 

   public void SetActualTenant(TenantInfo tenant)
   {
      _tenant = tenant;
   }
}
