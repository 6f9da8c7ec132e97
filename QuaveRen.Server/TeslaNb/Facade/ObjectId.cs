using System;
using Newtonsoft.Json;

namespace TeslaNb.Facade
{
    /// <summary>
    /// Identifies a work item for its whole life: from the frontend through the master to a worker
    /// and back. The default value stands for "no work".
    /// </summary>
    [Serializable]
    public struct ObjectId : IEquatable<ObjectId>
    {
        [JsonConstructor]
        public ObjectId(Guid value)
        {
            Value = value;
        }

        public Guid Value { get; }

        public static ObjectId NewId() => new ObjectId(Guid.NewGuid());

        public bool Equals(ObjectId other) => Value == other.Value;

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("N");

        public static bool operator ==(ObjectId left, ObjectId right) => left.Equals(right);

        public static bool operator !=(ObjectId left, ObjectId right) => !left.Equals(right);
    }
}
