/*
 * Event data that names a page by number, together with a start position and a length; all three
 * stay settable after construction.
 */
using System;

namespace QuaveRen.Server.Runner.Executing
{
    internal class PageReadyEventArgs : EventArgs
    {
        public long StartPosition { get; set; }
        public int Length { get; set; }
        public int PageNumber { get; set; }

        public PageReadyEventArgs(int pageNumber, long startPosition, int length)
        {
            PageNumber = pageNumber;
            StartPosition = startPosition;
            Length = length;
        }
    }
}
