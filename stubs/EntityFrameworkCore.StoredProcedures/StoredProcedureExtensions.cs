// Stand-in for the EF Core stored-procedure helpers: LoadStoredProc builds a stored-procedure command on the
// context's connection, enlisted in the context's current transaction; WithSqlParam adds one parameter to it.
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore;

public static class StoredProcedureExtensions
{
    public static DbCommand LoadStoredProc(this DbContext context, string name, string schema)
    {
        var command = context.Database.GetDbConnection().CreateCommand();
        command.CommandText = $"{schema}.{name}";
        command.CommandType = CommandType.StoredProcedure;
        command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
        return command;
    }

    public static DbCommand WithSqlParam(this DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@" + name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
        return command;
    }
}
