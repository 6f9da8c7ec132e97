/*
 * Holds a report's model id, optional version and name; Null, the all-default value, means no
 * model.
 */
namespace QuaveRen.Server.Runner
{
	internal struct ModelInfo
	{
		public readonly string Id;
		public readonly int? Version;
		public readonly string Name;

		public ModelInfo(string id, int? version, string name)
		{
			Id = id;
			Version = version;
			Name = name;
		}

		public static readonly ModelInfo Null = default(ModelInfo);
	}
}
