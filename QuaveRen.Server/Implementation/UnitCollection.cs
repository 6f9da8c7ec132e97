/*
 * A serializable List of Unit with no added members.
 */
using QuaveRen.Server.Journal;
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class UnitCollection : List<Unit>
    { }
}
