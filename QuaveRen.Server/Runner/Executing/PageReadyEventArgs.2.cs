/*
 * Event data that places one finished page inside a stream: its page number, the offset where it
 * starts and its length.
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
