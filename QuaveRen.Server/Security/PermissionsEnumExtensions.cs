using TeslaDb.Common;

namespace QuaveRen.Server.Security
{
	/// <summary>
	/// Provides extension methods for <see cref="Permissions"/> enum.
	/// </summary>
	public static class PermissionsEnumExtensions
	{
		/// <summary>
		/// Converts <see cref="TeslaDb.Common.Operations"/> enum to <see cref="Permissions"/> enum.
		/// </summary>
		/// <param name="ops">The operations to convert.</param>
		/// <returns><see cref="Permissions"/> enum instance.</returns>
		public static Permissions ToPermissions(this Operations ops)
		{
			Permissions permissions = Permissions.None;
			// Any one of these three operations is enough to grant Modify. Converting back with
			// ToOperations therefore widens the result, e.g. Write alone becomes WritePermissions
			// | Remove | Write.
			if ((ops & Operations.WritePermissions) != 0 ||
				(ops & Operations.Remove) != 0 ||
				(ops & Operations.Write) != 0)
				permissions |= Permissions.Modify;
			// Operations bits other than the five tested here are dropped from the result.
			if ((ops & Operations.Read) != 0)
				permissions |= Permissions.Read;
			// ReadPermissions maps to ChangePermission, and ToOperations maps it back the same
			// way.
			if ((ops & Operations.ReadPermissions) != 0)
				permissions |= Permissions.ChangePermission;
			return permissions;
		}

		/// <summary>
		/// Converts <see cref="Permissions"/> enum to <see cref="TeslaDb.Common.Operations"/> enum.
		/// </summary>
		/// <param name="perm">The <see cref="Permissions"/> enum to convert.</param>
		/// <returns>An instance of <see cref="TeslaDb.Common.Operations"/> enum.</returns>
		public static Operations ToOperations(this Permissions perm)
		{
			// If no recognised permission bit is set, the result stays 0.
			Operations ops = 0;
			if ((perm & Permissions.Read) != 0)
				ops |= Operations.Read;
			// Modify always expands to all three write-side operations together.
			if ((perm & Permissions.Modify) != 0)
				ops |= Operations.WritePermissions | Operations.Remove | Operations.Write;
			if ((perm & Permissions.ChangePermission) != 0)
				ops |= Operations.ReadPermissions;
			return ops;
		}
	}
}
