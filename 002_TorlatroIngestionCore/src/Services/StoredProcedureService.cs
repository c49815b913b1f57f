/*
 * Runs stored procedures described by plain classes: the class carries a Procedure attribute with
 * the name and schema, and each public property carries a Parameter attribute naming the SQL
 * parameter its value fills. PrepareProcedure validates those attributes, reads values through
 * ResolveParameters, builds the command and opens the connection if closed; both execute methods
 * then run the command and dispose it whether or not execution fails.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Services;

public sealed class StoredProcedureService : IStoredProcedureService
{
	private readonly DbContext _db;
	private readonly ILogger<StoredProcedureService> _logger;

	public StoredProcedureService(DbContext db, ILogger<StoredProcedureService> logger)
	{
		_db = db;
		_logger = logger;
	}

	public async Task ExecuteNonQueryAsync<T>(T procedureDefinition)
	{
		var procedure = await PrepareProcedure(procedureDefinition);

		try
		{
			await procedure.DbCommand.ExecuteNonQueryAsync();
			_logger.LogDebug("Successfully executed {Procedure}", procedure.ProcedureName);
		}
		finally
		{
			await procedure.DbCommand.DisposeAsync();
		}
	}

	public async Task<TResult> ExecuteScalar<T, TResult>(T procedureDefinition)
	{
		var procedure = await PrepareProcedure(procedureDefinition);

		try
		{
			var result = await procedure.DbCommand.ExecuteScalarAsync();
			_logger.LogDebug("Successfully executed {Procedure}", procedure.ProcedureName);

			// The scalar is cast straight to TResult, so for value types TResult must match the
			// boxed type the provider returns; a boxed int, for instance, cannot be cast to long.
			return (TResult) result!;
		}
		finally
		{
			await procedure.DbCommand.DisposeAsync();
		}
	}

	private async Task<(DbCommand DbCommand, string ProcedureName)> PrepareProcedure<T>(T procedureDefinition)
	{
		var type = procedureDefinition!.GetType();

		if (type.GetCustomAttributes(typeof(ProcedureAttribute), true).FirstOrDefault() is not ProcedureAttribute
			procedureNameAttribute)
		{
			throw new Exception("T must contain attribute 'Procedure'");
		}

		// Every public property must be annotated; a single unannotated property rejects the whole
		// definition before any command is built.
		if (type.GetProperties()
			.Any(x => x.GetCustomAttribute(typeof(ParameterAttribute)) is null))
		{
			throw new Exception("All the properties of T must contain attribute 'Parameter'");
		}

		var resolvedParameters = ResolveParameters(procedureDefinition);

		var proc = _db.LoadStoredProc(procedureNameAttribute.Name, schema: procedureNameAttribute.Schema);

		foreach (var parameter in resolvedParameters)
		{
			proc.WithSqlParam(parameter.Name, parameter.Value);
		}

		_logger.LogDebug(
			"Executing {Procedure} with parameters {ParameterNames}",
			procedureNameAttribute.Name,
			string.Join(", ", resolvedParameters.Select(x => "@" + x.Name)));

		// An already open connection is used as it is.
		if (proc.Connection?.State == ConnectionState.Closed)
		{
			await proc.Connection.OpenAsync();
		}

		return (proc, procedureNameAttribute.Name);
	}

	internal static IReadOnlyList<(string Name, object? Value)> ResolveParameters(object procedureDefinition)
	{
		return procedureDefinition.GetType()
			.GetProperties()
			.Select(p =>
			{
				var parameter = (ParameterAttribute) p.GetCustomAttribute(typeof(ParameterAttribute))!;
				return (Name: parameter.Name, Value: p.GetValue(procedureDefinition));
			})
			.ToList();
	}
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ProcedureAttribute : Attribute
{
	public ProcedureAttribute(string name, string schema = "dbo")
	{
		Name = name;
		Schema = schema;
	}

	public string Name { get; }
	public string Schema { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParameterAttribute : Attribute
{
	public ParameterAttribute(string name)
	{
		Name = name;
	}

	public string Name { get; }
}
