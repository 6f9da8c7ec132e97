/*
 * Declares three permission subjects: reports, models and shared policy templates.
 */
namespace QuaveRen.Server.Management.Controls
{
    internal enum PermissionSubject { Report, Model, SharedPolicyTemplate }
}
