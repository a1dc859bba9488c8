/*
 * Permissions of SaaS billing (editions, subscriptions, orders, reconciliation, invoices, a
 * tenant's own subscription and invoice pages), invoice OCR settings and the file manager.
 */
using Volo.Abp.Authorization.Permissions;

namespace RenraTia.Permissions;

public static partial class RenraTiaPermissions
{
    /// <summary>
    /// Each billing class pairs a Default name with one Manage action.
    /// </summary>
    public static class TenantEditions
    {
        public const string Default = GroupName + ".TenantEditions";
        public const string Manage = Default + ".Manage";
    }

    public static class TenantSubscriptions
    {
        public const string Default = GroupName + ".TenantSubscriptions";
        public const string Manage = Default + ".Manage";
    }

    public static class SubscriptionOrders
    {
        public const string Default = GroupName + ".SubscriptionOrders";
        public const string Manage = Default + ".Manage";
    }

    public static class InvoiceRequests
    {
        public const string Default = GroupName + ".InvoiceRequests";
        public const string Manage = Default + ".Manage";
    }

    /// <summary>
    /// FileManager has two actions, Upload and Delete, and all three names start with Default.
    /// </summary>
    public static class FileManager
    {
        public const string Default = GroupName + ".FileManager";
        public const string Upload = Default + ".Upload";
        public const string Delete = Default + ".Delete";
    }

    /// <summary>
    /// Names for pages with no action names. Each is passed alone to AddWithChildren below.
    /// </summary>
    public const string BillingReconciliation = GroupName + ".BillingReconciliation";
    public const string MySubscription = GroupName + ".MySubscription";
    public const string MyInvoices = GroupName + ".MyInvoices";
    public const string InvoiceOcrSettings = GroupName + ".InvoiceOcrSettings";
}

public class SaasPermissionDefinitionProvider : RenraTiaPermissionDefinitionProviderBase
{
    public override void Define(IPermissionDefinitionContext context)
    {
        var group = GetGroup(context);
        AddWithChildren(group, RenraTiaPermissions.TenantEditions.Default, RenraTiaPermissions.TenantEditions.Manage);
        AddWithChildren(group, RenraTiaPermissions.TenantSubscriptions.Default, RenraTiaPermissions.TenantSubscriptions.Manage);
        AddWithChildren(group, RenraTiaPermissions.SubscriptionOrders.Default, RenraTiaPermissions.SubscriptionOrders.Manage);
        AddWithChildren(group, RenraTiaPermissions.InvoiceRequests.Default, RenraTiaPermissions.InvoiceRequests.Manage);
        // The one call in this provider with two names after Default.
        AddWithChildren(group, RenraTiaPermissions.FileManager.Default, RenraTiaPermissions.FileManager.Upload, RenraTiaPermissions.FileManager.Delete);
        AddWithChildren(group, RenraTiaPermissions.BillingReconciliation);
        AddWithChildren(group, RenraTiaPermissions.MySubscription);
        AddWithChildren(group, RenraTiaPermissions.MyInvoices);
        AddWithChildren(group, RenraTiaPermissions.InvoiceOcrSettings);
    }
}
