/*
 * Wraps a provider parameter so its name and value can be set through the model's parameter
 * interface, and adjusts DateTime values before they are stored on the provider parameter.
 */
using System;
using System.Data.Common;
using QuaveRen.DataModel.SemanticModeling.Data;

namespace QuaveRen.DataModel.DataProviders.MSSQL
{
    internal sealed class MsSqlDataParameter : IRelationalDataParameter
    {
        private readonly DbParameter _parameter;

        public MsSqlDataParameter(DbParameter parameter)
        {
            // A null parameter is rejected here, so the accessors below never dereference null.
            if (parameter == null) 
            {
                throw new ArgumentNullException("parameter");
            }
            _parameter = parameter;
        }

        #region Implementation of IDataParameter

        public string Name
        {
            get { return _parameter.ParameterName; }
            set { _parameter.ParameterName = value; }
        }

        public object Value
        {
            get { return _parameter.Value; }
            set
            {
                // A boxed DateTime, including a boxed nullable that has a value, passes through
                // MsSqlRound first: 12:00:00.996 is stored as 12:00:00.997. Null and every other
                // type are stored unchanged.
                var dateTime = value as DateTime?;
                if (dateTime != null)
                {
                    var val = dateTime.Value;
                    val = val.MsSqlRound();
                    _parameter.Value = val;
                    return;
                }
                _parameter.Value = value;
            }
        }

        public DbParameter NativeParameter
        {
            get { return _parameter; }
        }

        #endregion
    }
}
