/*
 * Immutable model identity made of id, optional version and name; Null is the default value with
 * no fields set.
 */
namespace QuaveRen.Server.Runner {
    internal struct ModelInfo {
        public static readonly ModelInfo Null;

        public readonly string Id;
        public readonly int? Version;
        public readonly string Name;

        public ModelInfo(string id, int? version, string name) {
            Id = id;
            Version = version;
            Name = name;
        }
    }
}
