/*
 * Declares the RenraTia.MultiTenancy namespace, which EnrollmentRefundAppService imports, until the
 * multi-tenancy area (issue 12) brings its types; delete this file once they are on main.
 */
namespace RenraTia.MultiTenancy
{
}
