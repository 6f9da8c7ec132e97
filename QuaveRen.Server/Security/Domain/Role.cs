namespace QuaveRen.Server.Security.Domain
{
    /// <summary>
    /// A role known only by its name, as security providers see roles.
    /// </summary>
    public class Role : IRole
    {
        public Role(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
