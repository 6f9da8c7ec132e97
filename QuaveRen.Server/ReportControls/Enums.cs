using System;

namespace QuaveRen.Server.ReportControls
{
    /// <summary>The parts of the designer's user interface that the Designer control hides (sent to it as a byte of flags).</summary>
    [Flags]
    public enum DesignerElements : byte
    {
        None = 0
    }

    /// <summary>What the Designer control does with its report right after loading.</summary>
    public enum ReportAction
    {
        None,
        Preview,
        Design
    }

    /// <summary>The window mode of the designer's plug-in: how it is layered with the page (the wmode parameter, in lower case).</summary>
    public enum WindowMode
    {
        Window,
        Opaque,
        Transparent
    }
}
