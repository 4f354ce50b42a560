/*
 * Performs administrative operations on the config store: registering a tenant, reassigning its
 * subscription manager, wiping and re-seeding the database, and reporting the assembly version.
 * The acting user's tenant id and UPN are fixed at construction, read either from a
 * ClaimsPrincipal or passed in directly. They act as defaults for calls that omit them.
 * Registration and reset are each gated by a ManagementSettings flag and throw
 * ManagementSettingNotEnabledException when it is off.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Config.Core.Database;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using System.Security.Claims;

namespace BRAREREN.MatchPoint.Config.Core.Services.Management;

public class ManagementService
{
    private readonly ConfigStoreDbContext db;
    private readonly ManagementSettings settings;
    private readonly InitializeParameters initializeParameters;
    private readonly string tenantId;
    private readonly string upn;

    //Private constructor to ensure that the tenantId and userId is always initialized
    private ManagementService(ManagementSettings settings, InitializeParameters initializeParameters, ConfigStoreDbContext db)
    {
        this.db = db;
        this.settings = settings;
        this.initializeParameters = initializeParameters;
    }

    /// <summary>
    /// The values from GetTenantId and GetUpn are not validated here; the methods check for empty
    /// values when they need them.
    /// </summary>
    public ManagementService(ManagementSettings settings, InitializeParameters initializeParameters, ConfigStoreDbContext db, ClaimsPrincipal user) : this(settings, initializeParameters, db)
    {
        tenantId = user.GetTenantId();
        upn = user.GetUpn();
    }

    public ManagementService(ManagementSettings settings, InitializeParameters initializeParameters, ConfigStoreDbContext db, string tenantId, string upn) : this(settings,
        initializeParameters,
        db)
    {
        this.tenantId = tenantId;
        this.upn = upn;
    }

    /// <summary>
    /// An explicit id takes precedence over the user's tenant. If both are empty, an
    /// ArgumentException is thrown before the database is touched.
    /// </summary>
    public async Task<TenantEnsureResult> EnsureTenant(string explicitTenantId = null)
    {
        if (!settings.TenantRegistrationEnabled)
        {
            throw new ManagementSettingNotEnabledException(nameof(ManagementSettings.TenantRegistrationEnabled));
        }

        if (string.IsNullOrEmpty(explicitTenantId))
        {
            explicitTenantId = tenantId;
        }

        if (string.IsNullOrEmpty(explicitTenantId))
        {
            throw new ArgumentException("No tenant id was passed in and no tenant id could be extracted from the current user - cannot ensure tenant!");
        }

        // A non-empty initializer result marks the tenant as newly registered. An empty result is
        // taken to mean it already existed, so it is loaded from Tenants instead.
        var ensuredTenants = await ConfigStoreInitializer.EnsureAndInitializeTenants(db, initializeParameters, upn, explicitTenantId);

        var tenant = ensuredTenants.FirstOrDefault()
                     ?? await db.Tenants.FirstOrDefaultAsync(t => t.TenantId == explicitTenantId);

        return new TenantEnsureResult(tenant, ensuredTenants.Any());
    }

    /// <summary>
    /// This always edits the constructing user's tenant, not one passed in. The new manager
    /// defaults to the current UPN, and a tenant that can't be found raises InvalidTenantException.
    /// </summary>
    public async Task ChangeSubscriptionManager(string newManagerUpn = null)
    {
        if (string.IsNullOrEmpty(newManagerUpn))
        {
            newManagerUpn = upn;
        }

        if (string.IsNullOrEmpty(newManagerUpn))
        {
            throw new ArgumentException("No new manager upn was passed in and no upn could be extracted from the current user - cannot change manager!");
        }

        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.TenantId == tenantId);

        if (tenant is null)
        {
            throw new InvalidTenantException(tenantId);
        }

        tenant.SubscriptionManager = newManagerUpn;

        await db.SaveChangesAsync();
    }

    public async Task ResetDatabase()
    {
        if (!settings.ResetDatabase)
        {
            throw new ManagementSettingNotEnabledException(nameof(ManagementSettings.ResetDatabase));
        }

        // Tenant ids are read before EnsureDeletedAsync drops the database, since they cannot be
        // read afterwards. The tenants are then recreated with the current UPN.
        var tenantIds = await db.Tenants.Select(t => t.TenantId).ToArrayAsync();

        await db.Database.EnsureDeletedAsync();

        await ConfigStoreInitializer.EnsureAndInitializeTenants(db, initializeParameters, upn, tenantIds);
    }

    /// <summary>
    /// Reads the informational version from the assembly of the runtime type, or returns null when
    /// that attribute is absent.
    /// </summary>
    public string GetVersion() => (Attribute.GetCustomAttributes(GetType().Assembly, typeof(AssemblyInformationalVersionAttribute))
        .FirstOrDefault() as AssemblyInformationalVersionAttribute)?.InformationalVersion;
}

public class TenantEnsureResult
{
    /// <summary>
    /// WasAlreadyRegistered is the inverse of isNew, and both dates are converted with ToLocalTime.
    /// </summary>
    public TenantEnsureResult(Tenant tenant, bool isNew)
    {
        TenantId = tenant.TenantId;
        WasAlreadyRegistered = !isNew;
        SubscriptionManager = tenant.SubscriptionManager;
        Registered = tenant.Registered.ToLocalTime();
        ValidUntil = tenant.ValidUntil.ToLocalTime();
        SubscriptionType = tenant.SubscriptionType.ToString();
    }

    public string TenantId { get; set; }
    public bool WasAlreadyRegistered { get; set; }
    public DateTime Registered { get; set; }
    public DateTime ValidUntil { get; set; }
    public string SubscriptionType { get; set; }
    public string SubscriptionManager { get; set; }
}
