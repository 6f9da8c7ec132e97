/*
 * Declares a disposable transaction that ends by commit or rollback.
 */
using System;
using System.Data;

namespace QuaveRen.DataModel.SemanticModeling.Data
{
    public interface IDbTransaction : IDisposable
    {
        void Commit();
        void Rollback();
    }
}
