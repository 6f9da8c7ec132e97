/*
 * Exposes a role only through its read-only Name.
 */
namespace QuaveRen.Server.Security {
	public interface IRole {
		string Name { get; }
	}
}
