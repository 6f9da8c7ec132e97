/*
 * Byte flags where Full, 0x7, combines Read, Modify and ChangePermission.
 */
using System;

namespace QuaveRen.Server.Security {
	[Flags]
	public enum Permissions : byte {
		None = 0,
		Read = 0x1,
		Modify = 0x2,
		ChangePermission = 0x4,
		Full = 0x7,
		Granted = Read,
		Delete = ChangePermission,
		/// <summary>
		/// High bit 0x80, outside Full.
		/// </summary>
		NoChange = 0x80,
		Custom = NoChange,
		DenyAll = NoChange
	}
}
