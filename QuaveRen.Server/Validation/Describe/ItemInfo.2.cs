/*
 * Common serializable base of AssemblyInfo and CodeReportInfo descriptions.
 */
namespace QuaveRen.Server.Validation.Describe
{
    using System;

    [Serializable]
    public abstract class ItemInfo
    {
        protected ItemInfo() { }
    }
}
