/*
 * Declares an internal generic delegate whose handlers return a T from a sender and
 * ResolveEventArgs.
 */
namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal delegate T ResolveEventHandler<T>(object sender, ResolveEventArgs args);
}
