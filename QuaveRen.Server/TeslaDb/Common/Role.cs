using System;
using System.Collections.Generic;
using System.Linq;

namespace TeslaDb.Common
{
    /// <summary>
    /// A role document of the built-in "roles" collection. The Administrator role is root: its
    /// holders pass every access check.
    /// </summary>
    public class Role
    {
        public const string UserRolePrefix = "user$";
        public const string AdministratorRole = "Administrator";
        public const string EveryoneRole = "Everyone";
        public const string AnonymousRole = "Anonymous";

        public Role()
        {
            Permissions = new Permission[0];
        }

        public Role(string name) : this()
        {
            Name = name;
        }

        /// <summary>A number the engine gives each stored role.</summary>
        public int Id { get; set; }

        public string Name { get; set; }

        public RoleType Type { get; set; }

        /// <summary>Rights on whole collections (Create) and on named objects.</summary>
        public Permission[] Permissions { get; set; }

        public bool IsRoot() => string.Equals(Name, AdministratorRole, StringComparison.OrdinalIgnoreCase);

        /// <summary>Grants or withdraws the right to create documents of the collection.</summary>
        public void GrantCreate(string collectionName, bool grant) => Grant(collectionName, Operations.Create, grant);

        /// <summary>Grants or withdraws every operation on the object.</summary>
        public void GrantAll(string objectName, bool grant) => Grant(objectName, Operations.All, grant);

        private void Grant(string objectName, Operations operations, bool grant)
        {
            var current = (Permissions ?? new Permission[0]).ToList();
            var existing = current.FirstOrDefault(p => string.Equals(p.Object, objectName, StringComparison.OrdinalIgnoreCase));
            var ops = (existing != null ? existing.Ops : Operations.None);
            ops = grant ? ops | operations : ops & ~operations;
            current.Remove(existing);
            if (ops != Operations.None)
                current.Add(new Permission(objectName, ops));
            Permissions = current.ToArray();
        }

        public override string ToString() => Name;
    }

    /// <summary>The operations a role may perform on an object (a collection name or another name).</summary>
    public class Permission
    {
        public Permission()
        {
        }

        public Permission(string obj, Operations ops)
        {
            Object = obj;
            Ops = ops;
        }

        public string Object { get; set; }

        public Operations Ops { get; set; }
    }

    public static class RoleExtensions
    {
        /// <summary>True when a root role is among them or one of them holds all the operations on the object.</summary>
        public static bool Can(this IEnumerable<Role> roles, string objectName, Operations operations)
        {
            var list = roles.ToArray();
            if (list.Any(r => r.IsRoot())) return true;
            var granted = list.SelectMany(r => r.Permissions ?? new Permission[0])
                .Where(p => string.Equals(p.Object, objectName, StringComparison.OrdinalIgnoreCase))
                .Aggregate(Operations.None, (acc, p) => acc | p.Ops);
            return (granted & operations) == operations;
        }

        public static bool CanCreate(this IEnumerable<Role> roles, string collectionName) => roles.Can(collectionName, Operations.Create);
    }
}
