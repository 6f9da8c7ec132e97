/*
 * Asks for one journal entry's ExceptionDetail, picked by Guid; the constructor only forwards the
 * id to the base.
 */
using QuaveRen.Server.Journal;
using System;
using System.Linq.Expressions;
using System.ServiceModel;

namespace QuaveRen.Server.Implementation
{
    public class JournalEntryDetailsQuery : SingleJournalEntryQuery<ExceptionDetail>  
    {
        public JournalEntryDetailsQuery(Guid id)
            : base(id)
        {
        }
    }
}
