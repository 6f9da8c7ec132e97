/*
 * Enumerates five kinds of internal database, stored as a byte.
 */
namespace QuaveRen.Server.Host.Upgrading
{
	internal enum InternalDbType : byte
	{
		Controller,
		Journal,
		Schedule,
		Security,
		Storage,
	}
}
