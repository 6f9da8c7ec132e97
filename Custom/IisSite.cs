namespace Custom
{
	/// <summary>
	/// A web site of the local web server, as ISiteProvider lists it. Nothing reads its members, so
	/// it holds none.
	/// </summary>
	public class IisSite
	{
	}
}
