using System;

namespace QuaveRen.Server.Journal
{
    /// <summary>
    /// A named unit (schema object) a model is generated from.
    /// </summary>
    [Serializable]
    public class Unit
    {
        public Unit(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
