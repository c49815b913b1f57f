// The part of the HiveServer2 TCLIService Thrift interface that HiveClient calls, written by hand on the
// ApacheThrift runtime because no package serves the generated code. Field ids and wire types are those of
// the HiveServer2 protocol; fields the client does not use are left out and skipped when read. TRow,
// TColumnValue, TTypeEntry and TTypeQualifierValue appear only in the copy helpers of Cloudera.Impala.Thrift.cs
// and carry no fields here (a row set's rows and a column's type description are skipped when read).
namespace Apache.Hive.Service.Rpc.Thrift
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using global::Thrift;
  using global::Thrift.Protocol;
  using global::Thrift.Protocol.Entities;
  using global::Thrift.Protocol.Utilities;

  /// <summary>
  /// Sent as the I32 client_protocol field of TOpenSessionReq. A value read back that is not listed
  /// still casts, because a C# enum holds any int.
  /// </summary>
  public enum TProtocolVersion
  {
    HIVE_CLI_SERVICE_PROTOCOL_V10 = 9,
  }

  /// <summary>
  /// TStatus reads statusCode as an I32 and casts it to this type, so a code outside these three
  /// keeps its bare number instead of failing the read.
  /// </summary>
  public enum TStatusCode
  {
    SUCCESS_STATUS = 0,
    ERROR_STATUS = 3,
    INVALID_HANDLE_STATUS = 4,
  }

  /// <summary>
  /// Sent as its int value in the orientation field of TFetchResultsReq.
  /// </summary>
  public enum TFetchOrientation
  {
    FETCH_NEXT = 0,
  }

  /// <summary>
  /// Sent as its int value in the infoType field of TGetInfoReq.
  /// </summary>
  public enum TGetInfoType
  {
    CLI_DBMS_NAME = 17,
    CLI_DBMS_VER = 18,
  }

  /// <summary>
  /// TOperationHandle reads this as an I32 and casts it, so other operation types keep their
  /// numbers.
  /// </summary>
  public enum TOperationType
  {
    EXECUTE_STATEMENT = 0,
  }

  /// <summary>
  /// Having no fields, DeepCopy can only return a new empty instance; the three types below work
  /// the same way.
  /// </summary>
  public class TRow
  {
    public TRow DeepCopy() => new TRow();
  }

  public class TColumnValue
  {
    public TColumnValue DeepCopy() => new TColumnValue();
  }

  public class TTypeEntry
  {
    public TTypeEntry DeepCopy() => new TTypeEntry();
  }

  public class TTypeQualifierValue
  {
    public TTypeQualifierValue DeepCopy() => new TTypeQualifierValue();
  }

  /// <summary>
  /// Reads and writes the fields of a struct: the read loop hands each field to the struct and skips what it
  /// does not take; the write side puts one field at a time.
  /// </summary>
  internal static class TStructIO
  {
    /// <summary>
    /// Wraps one struct read. The recursion depth is raised first, so nested structs count toward
    /// the protocol's depth limit. It is lowered in finally, so a failed read does not leave it
    /// raised for the next message.
    /// </summary>
    internal static async Task ReadAsync(TProtocol iprot, Func<TField, Task<bool>> readField, CancellationToken cancellationToken)
    {
      iprot.IncrementRecursionDepth();
      try
      {
        await iprot.ReadStructBeginAsync(cancellationToken);
        // Fields arrive in any order until a Stop header. readField reads the value and returns
        // true when it takes the field; false means it read nothing, so the value has to be
        // skipped here. Example: an unknown field 9 of type I64 makes the callback return false,
        // and SkipAsync consumes that one I64 before the loop goes on.
        while (true)
        {
          var field = await iprot.ReadFieldBeginAsync(cancellationToken);
          if (field.Type == TType.Stop)
            break;
          if (!await readField(field))
            await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
          // ReadFieldEnd runs for taken and skipped fields alike, so every field is framed the
          // same way.
          await iprot.ReadFieldEndAsync(cancellationToken);
        }
        await iprot.ReadStructEndAsync(cancellationToken);
      }
      finally
      {
        iprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Mirror of ReadAsync: writeFields puts zero or more fields through FieldAsync, and then the
    /// Stop marker closes the struct. That marker is what ends the reader's loop on the other side.
    /// </summary>
    internal static async Task WriteAsync(TProtocol oprot, string name, Func<Task> writeFields, CancellationToken cancellationToken)
    {
      oprot.IncrementRecursionDepth();
      try
      {
        await oprot.WriteStructBeginAsync(new TStruct(name), cancellationToken);
        await writeFields();
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    /// <summary>
    /// Writes one field header with the given type and id. writeValue must write exactly one value
    /// of that wire type, because the reader dispatches on the (id, type) pair taken from this
    /// header.
    /// </summary>
    internal static async Task FieldAsync(TProtocol oprot, string name, TType type, short id, Func<Task> writeValue, CancellationToken cancellationToken)
    {
      await oprot.WriteFieldBeginAsync(new TField(name, type, id), cancellationToken);
      await writeValue();
      await oprot.WriteFieldEndAsync(cancellationToken);
    }

    /// <summary>
    /// Reads a nested struct into a fresh instance. The nested ReadAsync goes back through
    /// TStructIO.ReadAsync, so the depth counter applies at every level.
    /// </summary>
    internal static async Task<T> StructAsync<T>(TProtocol iprot, CancellationToken cancellationToken) where T : TBase, new()
    {
      var value = new T();
      await value.ReadAsync(iprot, cancellationToken);
      return value;
    }

    /// <summary>
    /// Reads exactly the element count given in the list header, calling readElement once per
    /// element. The initial capacity goes through TProtocolUtil.PreallocSize instead of using the
    /// count directly.
    /// </summary>
    internal static async Task<List<T>> ListAsync<T>(TProtocol iprot, Func<Task<T>> readElement, CancellationToken cancellationToken)
    {
      var list = await iprot.ReadListBeginAsync(cancellationToken);
      var values = new List<T>(TProtocolUtil.PreallocSize(list.Count));
      for (var i = 0; i < list.Count; i++)
        values.Add(await readElement());
      await iprot.ReadListEndAsync(cancellationToken);
      return values;
    }

    /// <summary>
    /// The header carries elementType and values.Count, so writeElement must write one value of
    /// elementType for each item, in order.
    /// </summary>
    internal static async Task WriteListAsync<T>(TProtocol oprot, TType elementType, List<T> values, Func<T, Task> writeElement, CancellationToken cancellationToken)
    {
      await oprot.WriteListBeginAsync(new TList(elementType, values.Count), cancellationToken);
      foreach (var value in values)
        await writeElement(value);
      await oprot.WriteListEndAsync(cancellationToken);
    }
  }

  /// <summary>
  /// Identity of a session or operation: two binary fields, with ids 1 and 2.
  /// </summary>
  public class THandleIdentifier : TBase
  {
    public byte[] Guid { get; set; }
    public byte[] Secret { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        // The tuple match takes a field only when both the id and the wire type agree. A known id
        // with another type falls to default and is skipped, and the property stays unchanged.
        switch (field.ID, field.Type)
        {
          case (1, TType.String): Guid = await iprot.ReadBinaryAsync(cancellationToken); return true;
          case (2, TType.String): Secret = await iprot.ReadBinaryAsync(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "THandleIdentifier", async () =>
      {
        // A null array is written as zero-length binary, so both fields always go out.
        await TStructIO.FieldAsync(oprot, "guid", TType.String, 1, () => oprot.WriteBinaryAsync(Guid ?? [], cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "secret", TType.String, 2, () => oprot.WriteBinaryAsync(Secret ?? [], cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TSessionHandle : TBase
  {
    public THandleIdentifier SessionId { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.Struct) return false;
        SessionId = await TStructIO.StructAsync<THandleIdentifier>(iprot, cancellationToken);
        return true;
      }, cancellationToken);

    /// <summary>
    /// SessionId is written without a null check, so it must be set before WriteAsync; otherwise
    /// the call throws NullReferenceException.
    /// </summary>
    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TSessionHandle", () =>
        TStructIO.FieldAsync(oprot, "sessionId", TType.Struct, 1, () => SessionId.WriteAsync(oprot, cancellationToken), cancellationToken),
        cancellationToken);
  }

  public class TOperationHandle : TBase
  {
    public THandleIdentifier OperationId { get; set; }
    public TOperationType OperationType { get; set; }
    public bool HasResultSet { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): OperationId = await TStructIO.StructAsync<THandleIdentifier>(iprot, cancellationToken); return true;
          // The I32 is cast without a range check, so unlisted operation types keep their numbers.
          case (2, TType.I32): OperationType = (TOperationType)await iprot.ReadI32Async(cancellationToken); return true;
          case (3, TType.Bool): HasResultSet = await iprot.ReadBoolAsync(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TOperationHandle", async () =>
      {
        // All three fields are written on every call, so OperationId must be set; HasResultSet
        // goes out even when false.
        await TStructIO.FieldAsync(oprot, "operationId", TType.Struct, 1, () => OperationId.WriteAsync(oprot, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "operationType", TType.I32, 2, () => oprot.WriteI32Async((int)OperationType, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "hasResultSet", TType.Bool, 3, () => oprot.WriteBoolAsync(HasResultSet, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TStatus : TBase
  {
    public TStatusCode StatusCode { get; set; }
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Copies the code and shares the message string, which is immutable.
    /// </summary>
    public TStatus DeepCopy() => new TStatus { StatusCode = StatusCode, ErrorMessage = ErrorMessage };

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.I32): StatusCode = (TStatusCode)await iprot.ReadI32Async(cancellationToken); return true;
          // The error text is field 5; other fields the server sends are skipped on read.
          case (5, TType.String): ErrorMessage = await iprot.ReadStringAsync(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TStatus", async () =>
      {
        await TStructIO.FieldAsync(oprot, "statusCode", TType.I32, 1, () => oprot.WriteI32Async((int)StatusCode, cancellationToken), cancellationToken);
        // A null message is left out of the wire struct rather than written as empty.
        if (ErrorMessage != null)
          await TStructIO.FieldAsync(oprot, "errorMessage", TType.String, 5, () => oprot.WriteStringAsync(ErrorMessage, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TOpenSessionReq : TBase
  {
    /// <summary>
    /// Always written as field 1. The default is 0, which is not the listed V10 value, so it has to
    /// be set before OpenSession.
    /// </summary>
    public TProtocolVersion Client_protocol { get; set; }
    public string Username { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.I32): Client_protocol = (TProtocolVersion)await iprot.ReadI32Async(cancellationToken); return true;
          case (2, TType.String): Username = await iprot.ReadStringAsync(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TOpenSessionReq", async () =>
      {
        await TStructIO.FieldAsync(oprot, "client_protocol", TType.I32, 1, () => oprot.WriteI32Async((int)Client_protocol, cancellationToken), cancellationToken);
        // Username is optional on the wire: null leaves field 2 out.
        if (Username != null)
          await TStructIO.FieldAsync(oprot, "username", TType.String, 2, () => oprot.WriteStringAsync(Username, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TOpenSessionResp : TBase
  {
    /// <summary>
    /// Status is field 1 and the handle is field 3; any other field, such as id 2, is skipped.
    /// </summary>
    public TStatus Status { get; set; }
    public TSessionHandle SessionHandle { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): Status = await TStructIO.StructAsync<TStatus>(iprot, cancellationToken); return true;
          case (3, TType.Struct): SessionHandle = await TStructIO.StructAsync<TSessionHandle>(iprot, cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TOpenSessionResp", async () =>
      {
        await TStructIO.FieldAsync(oprot, "status", TType.Struct, 1, () => Status.WriteAsync(oprot, cancellationToken), cancellationToken);
        // Status is written unconditionally, so it must be set; the handle is left out when null.
        if (SessionHandle != null)
          await TStructIO.FieldAsync(oprot, "sessionHandle", TType.Struct, 3, () => SessionHandle.WriteAsync(oprot, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TCloseSessionReq : TBase
  {
    public TSessionHandle SessionHandle { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.Struct) return false;
        // Only a struct at field 1 is taken; anything else is skipped and SessionHandle stays
        // null.
        SessionHandle = await TStructIO.StructAsync<TSessionHandle>(iprot, cancellationToken);
        return true;
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TCloseSessionReq", () =>
        TStructIO.FieldAsync(oprot, "sessionHandle", TType.Struct, 1, () => SessionHandle.WriteAsync(oprot, cancellationToken), cancellationToken),
        cancellationToken);
  }

  /// <summary>
  /// Carries only the status of the close; other reply fields are skipped.
  /// </summary>
  public class TCloseSessionResp : TBase
  {
    public TStatus Status { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.Struct) return false;
        Status = await TStructIO.StructAsync<TStatus>(iprot, cancellationToken);
        return true;
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TCloseSessionResp", () =>
        TStructIO.FieldAsync(oprot, "status", TType.Struct, 1, () => Status.WriteAsync(oprot, cancellationToken), cancellationToken),
        cancellationToken);
  }

  public class TGetInfoReq : TBase
  {
    public TSessionHandle SessionHandle { get; set; }
    /// <summary>
    /// Written as the enum's int value, field 2, right after the session handle.
    /// </summary>
    public TGetInfoType InfoType { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): SessionHandle = await TStructIO.StructAsync<TSessionHandle>(iprot, cancellationToken); return true;
          case (2, TType.I32): InfoType = (TGetInfoType)await iprot.ReadI32Async(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TGetInfoReq", async () =>
      {
        await TStructIO.FieldAsync(oprot, "sessionHandle", TType.Struct, 1, () => SessionHandle.WriteAsync(oprot, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "infoType", TType.I32, 2, () => oprot.WriteI32Async((int)InfoType, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  /// <summary>A union: of its members only stringValue (id 1) is read.</summary>
  public class TGetInfoValue : TBase
  {
    public string StringValue { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.String) return false;
        StringValue = await iprot.ReadStringAsync(cancellationToken);
        return true;
      }, cancellationToken);

    /// <summary>
    /// Writes stringValue as the union's single member, whatever the info type was.
    /// </summary>
    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TGetInfoValue", () =>
        TStructIO.FieldAsync(oprot, "stringValue", TType.String, 1, () => oprot.WriteStringAsync(StringValue, cancellationToken), cancellationToken),
        cancellationToken);
  }

  public class TGetInfoResp : TBase
  {
    public TStatus Status { get; set; }
    /// <summary>
    /// Stays null when the reply has no struct at field 2, and is then also left out on write.
    /// </summary>
    public TGetInfoValue InfoValue { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): Status = await TStructIO.StructAsync<TStatus>(iprot, cancellationToken); return true;
          case (2, TType.Struct): InfoValue = await TStructIO.StructAsync<TGetInfoValue>(iprot, cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TGetInfoResp", async () =>
      {
        await TStructIO.FieldAsync(oprot, "status", TType.Struct, 1, () => Status.WriteAsync(oprot, cancellationToken), cancellationToken);
        if (InfoValue != null)
          await TStructIO.FieldAsync(oprot, "infoValue", TType.Struct, 2, () => InfoValue.WriteAsync(oprot, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TExecuteStatementReq : TBase
  {
    public TSessionHandle SessionHandle { get; set; }
    /// <summary>
    /// Statement is field 2 and runAsync is field 4. Id 3 is not part of this struct, so a field 3
    /// on read is skipped.
    /// </summary>
    public string Statement { get; set; }
    public bool RunAsync { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): SessionHandle = await TStructIO.StructAsync<TSessionHandle>(iprot, cancellationToken); return true;
          case (2, TType.String): Statement = await iprot.ReadStringAsync(cancellationToken); return true;
          case (4, TType.Bool): RunAsync = await iprot.ReadBoolAsync(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TExecuteStatementReq", async () =>
      {
        // All three fields are always written, including runAsync when it is false.
        await TStructIO.FieldAsync(oprot, "sessionHandle", TType.Struct, 1, () => SessionHandle.WriteAsync(oprot, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "statement", TType.String, 2, () => oprot.WriteStringAsync(Statement, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "runAsync", TType.Bool, 4, () => oprot.WriteBoolAsync(RunAsync, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TExecuteStatementResp : TBase
  {
    public TStatus Status { get; set; }
    /// <summary>
    /// Stays null when the reply carries no field 2. Status is read on its own, so it can be set
    /// while this is not.
    /// </summary>
    public TOperationHandle OperationHandle { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): Status = await TStructIO.StructAsync<TStatus>(iprot, cancellationToken); return true;
          case (2, TType.Struct): OperationHandle = await TStructIO.StructAsync<TOperationHandle>(iprot, cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TExecuteStatementResp", async () =>
      {
        await TStructIO.FieldAsync(oprot, "status", TType.Struct, 1, () => Status.WriteAsync(oprot, cancellationToken), cancellationToken);
        if (OperationHandle != null)
          await TStructIO.FieldAsync(oprot, "operationHandle", TType.Struct, 2, () => OperationHandle.WriteAsync(oprot, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TGetResultSetMetadataReq : TBase
  {
    public TOperationHandle OperationHandle { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.Struct) return false;
        // Only the handle at field 1 is read; any other field is skipped.
        OperationHandle = await TStructIO.StructAsync<TOperationHandle>(iprot, cancellationToken);
        return true;
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TGetResultSetMetadataReq", () =>
        TStructIO.FieldAsync(oprot, "operationHandle", TType.Struct, 1, () => OperationHandle.WriteAsync(oprot, cancellationToken), cancellationToken),
        cancellationToken);
  }

  public class TColumnDesc : TBase
  {
    public string ColumnName { get; set; }

    /// <summary>
    /// Copies only the name, the single field this type keeps.
    /// </summary>
    public TColumnDesc DeepCopy() => new TColumnDesc { ColumnName = ColumnName };

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        // Only field 1 is taken; the rest of each column description is skipped.
        if (field.ID != 1 || field.Type != TType.String) return false;
        ColumnName = await iprot.ReadStringAsync(cancellationToken);
        return true;
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TColumnDesc", () =>
        TStructIO.FieldAsync(oprot, "columnName", TType.String, 1, () => oprot.WriteStringAsync(ColumnName, cancellationToken), cancellationToken),
        cancellationToken);
  }

  public class TTableSchema : TBase
  {
    /// <summary>
    /// Columns stay in list order, so index i in the schema pairs with index i in a row set's
    /// column list.
    /// </summary>
    public List<TColumnDesc> Columns { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.List) return false;
        Columns = await TStructIO.ListAsync(iprot, () => TStructIO.StructAsync<TColumnDesc>(iprot, cancellationToken), cancellationToken);
        return true;
      }, cancellationToken);

    /// <summary>
    /// Columns is written without a null check, so it must be set; each element goes out as a
    /// struct.
    /// </summary>
    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TTableSchema", () =>
        TStructIO.FieldAsync(oprot, "columns", TType.List, 1,
          () => TStructIO.WriteListAsync(oprot, TType.Struct, Columns, c => c.WriteAsync(oprot, cancellationToken), cancellationToken),
          cancellationToken),
        cancellationToken);
  }

  public class TGetResultSetMetadataResp : TBase
  {
    public TStatus Status { get; set; }
    /// <summary>
    /// Schema stays null when the reply has no struct at field 2, and is left out on write when
    /// null.
    /// </summary>
    public TTableSchema Schema { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): Status = await TStructIO.StructAsync<TStatus>(iprot, cancellationToken); return true;
          case (2, TType.Struct): Schema = await TStructIO.StructAsync<TTableSchema>(iprot, cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TGetResultSetMetadataResp", async () =>
      {
        await TStructIO.FieldAsync(oprot, "status", TType.Struct, 1, () => Status.WriteAsync(oprot, cancellationToken), cancellationToken);
        if (Schema != null)
          await TStructIO.FieldAsync(oprot, "schema", TType.Struct, 2, () => Schema.WriteAsync(oprot, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TFetchResultsReq : TBase
  {
    public TOperationHandle OperationHandle { get; set; }
    public TFetchOrientation Orientation { get; set; }
    /// <summary>
    /// Sent as an I64 in field 3.
    /// </summary>
    public long MaxRows { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): OperationHandle = await TStructIO.StructAsync<TOperationHandle>(iprot, cancellationToken); return true;
          case (2, TType.I32): Orientation = (TFetchOrientation)await iprot.ReadI32Async(cancellationToken); return true;
          case (3, TType.I64): MaxRows = await iprot.ReadI64Async(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TFetchResultsReq", async () =>
      {
        // All three fields are always written. Orientation defaults to FETCH_NEXT because that
        // member is 0.
        await TStructIO.FieldAsync(oprot, "operationHandle", TType.Struct, 1, () => OperationHandle.WriteAsync(oprot, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "orientation", TType.I32, 2, () => oprot.WriteI32Async((int)Orientation, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "maxRows", TType.I64, 3, () => oprot.WriteI64Async(MaxRows, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  /// <summary>
  /// The values of one result column and its null bitmap (one bit per value, lowest bit first). The eight
  /// column structs share this shape: values (id 1) and nulls (id 2).
  /// </summary>
  public abstract class TTypedColumn<T> : TBase
  {
    /// <summary>
    /// Values gets one entry per value in the column. Nulls stays null when the reply has no field
    /// 2.
    /// </summary>
    public List<T> Values { get; set; }
    public byte[] Nulls { get; set; }

    /// <summary>
    /// Subclasses supply the list element type and how one element is read and written; the read
    /// loop, the write layout and the null bitmap are shared.
    /// </summary>
    protected abstract TType ElementType { get; }
    protected abstract Task<T> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken);
    protected abstract Task WriteElementAsync(TProtocol oprot, T value, CancellationToken cancellationToken);

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          // ListAsync calls the subclass's ReadElementAsync once per element; this is the only
          // place the eight column types differ on read.
          case (1, TType.List): Values = await TStructIO.ListAsync(iprot, () => ReadElementAsync(iprot, cancellationToken), cancellationToken); return true;
          case (2, TType.String): Nulls = await iprot.ReadBinaryAsync(cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    /// <summary>
    /// The struct name is the runtime type name, for example "TI32Column" for an int column. Values
    /// must be set, and a null Nulls goes out as zero-length binary.
    /// </summary>
    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, GetType().Name, async () =>
      {
        await TStructIO.FieldAsync(oprot, "values", TType.List, 1,
          () => TStructIO.WriteListAsync(oprot, ElementType, Values, v => WriteElementAsync(oprot, v, cancellationToken), cancellationToken),
          cancellationToken);
        await TStructIO.FieldAsync(oprot, "nulls", TType.String, 2, () => oprot.WriteBinaryAsync(Nulls ?? [], cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TBoolColumn : TTypedColumn<bool>
  {
    protected override TType ElementType => TType.Bool;
    protected override async Task<bool> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadBoolAsync(cancellationToken);
    protected override Task WriteElementAsync(TProtocol oprot, bool value, CancellationToken cancellationToken) => oprot.WriteBoolAsync(value, cancellationToken);
    /// <summary>
    /// DeepCopy gives Nulls its own array (null stays null) and copies Values through the list's
    /// DeepCopy; the other seven column types follow the same shape.
    /// </summary>
    public TBoolColumn DeepCopy() => new TBoolColumn { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TByteColumn : TTypedColumn<sbyte>
  {
    protected override TType ElementType => TType.Byte;
    /// <summary>
    /// The Thrift byte is signed, so the values are sbyte.
    /// </summary>
    protected override async Task<sbyte> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadByteAsync(cancellationToken);
    protected override Task WriteElementAsync(TProtocol oprot, sbyte value, CancellationToken cancellationToken) => oprot.WriteByteAsync(value, cancellationToken);
    public TByteColumn DeepCopy() => new TByteColumn { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TI16Column : TTypedColumn<short>
  {
    protected override TType ElementType => TType.I16;
    protected override async Task<short> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadI16Async(cancellationToken);
    protected override Task WriteElementAsync(TProtocol oprot, short value, CancellationToken cancellationToken) => oprot.WriteI16Async(value, cancellationToken);
    public TI16Column DeepCopy() => new TI16Column { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TI32Column : TTypedColumn<int>
  {
    protected override TType ElementType => TType.I32;
    protected override async Task<int> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadI32Async(cancellationToken);
    protected override Task WriteElementAsync(TProtocol oprot, int value, CancellationToken cancellationToken) => oprot.WriteI32Async(value, cancellationToken);
    public TI32Column DeepCopy() => new TI32Column { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TI64Column : TTypedColumn<long>
  {
    protected override TType ElementType => TType.I64;
    protected override async Task<long> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadI64Async(cancellationToken);
    protected override Task WriteElementAsync(TProtocol oprot, long value, CancellationToken cancellationToken) => oprot.WriteI64Async(value, cancellationToken);
    public TI64Column DeepCopy() => new TI64Column { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TDoubleColumn : TTypedColumn<double>
  {
    protected override TType ElementType => TType.Double;
    protected override async Task<double> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadDoubleAsync(cancellationToken);
    protected override Task WriteElementAsync(TProtocol oprot, double value, CancellationToken cancellationToken) => oprot.WriteDoubleAsync(value, cancellationToken);
    public TDoubleColumn DeepCopy() => new TDoubleColumn { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TStringColumn : TTypedColumn<string>
  {
    protected override TType ElementType => TType.String;
    protected override async Task<string> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadStringAsync(cancellationToken);
    /// <summary>
    /// A null string is written as empty, so after a round trip it reads back as "". The null
    /// bitmap, not the value, is what marks an entry as null.
    /// </summary>
    protected override Task WriteElementAsync(TProtocol oprot, string value, CancellationToken cancellationToken) => oprot.WriteStringAsync(value ?? "", cancellationToken);
    public TStringColumn DeepCopy() => new TStringColumn { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  public class TBinaryColumn : TTypedColumn<byte[]>
  {
    /// <summary>
    /// Binary values share the String wire type, so ElementType is String while the elements are
    /// read and written as raw bytes.
    /// </summary>
    protected override TType ElementType => TType.String;
    protected override async Task<byte[]> ReadElementAsync(TProtocol iprot, CancellationToken cancellationToken) => await iprot.ReadBinaryAsync(cancellationToken);
    /// <summary>
    /// A null element goes out as zero bytes.
    /// </summary>
    protected override Task WriteElementAsync(TProtocol oprot, byte[] value, CancellationToken cancellationToken) => oprot.WriteBinaryAsync(value ?? [], cancellationToken);
    public TBinaryColumn DeepCopy() => new TBinaryColumn { Values = Values.DeepCopy(), Nulls = Nulls?.ToArray() };
  }

  /// <summary>A union: one of the eight typed columns is set, and __isset tells which.</summary>
  public class TColumn : TBase
  {
    /// <summary>
    /// Backing fields for the eight members. Each is reached through its property, so the matching
    /// __isset flag gets set.
    /// </summary>
    private TBoolColumn _boolVal;
    private TByteColumn _byteVal;
    private TI16Column _i16Val;
    private TI32Column _i32Val;
    private TI64Column _i64Val;
    private TDoubleColumn _doubleVal;
    private TStringColumn _stringVal;
    private TBinaryColumn _binaryVal;

    /// <summary>
    /// Public, so callers can test which member arrived. The property setters only ever turn a flag
    /// on, never off.
    /// </summary>
    public Isset __isset;

    public struct Isset
    {
      public bool boolVal;
      public bool byteVal;
      public bool i16Val;
      public bool i32Val;
      public bool i64Val;
      public bool doubleVal;
      public bool stringVal;
      public bool binaryVal;
    }

    /// <summary>
    /// Every setter marks its flag, even when given null. The flags, not the values, decide what
    /// DeepCopy copies and what WriteAsync writes.
    /// </summary>
    public TBoolColumn BoolVal { get => _boolVal; set { __isset.boolVal = true; _boolVal = value; } }
    public TByteColumn ByteVal { get => _byteVal; set { __isset.byteVal = true; _byteVal = value; } }
    public TI16Column I16Val { get => _i16Val; set { __isset.i16Val = true; _i16Val = value; } }
    public TI32Column I32Val { get => _i32Val; set { __isset.i32Val = true; _i32Val = value; } }
    public TI64Column I64Val { get => _i64Val; set { __isset.i64Val = true; _i64Val = value; } }
    public TDoubleColumn DoubleVal { get => _doubleVal; set { __isset.doubleVal = true; _doubleVal = value; } }
    public TStringColumn StringVal { get => _stringVal; set { __isset.stringVal = true; _stringVal = value; } }
    public TBinaryColumn BinaryVal { get => _binaryVal; set { __isset.binaryVal = true; _binaryVal = value; } }

    /// <summary>
    /// Only flagged members are copied. A flagged member holding null stays null through ?., and
    /// because the copy is assigned through the setter, the copy ends up with the same flags.
    /// </summary>
    public TColumn DeepCopy()
    {
      var copy = new TColumn();
      if (__isset.boolVal) copy.BoolVal = BoolVal?.DeepCopy();
      if (__isset.byteVal) copy.ByteVal = ByteVal?.DeepCopy();
      if (__isset.i16Val) copy.I16Val = I16Val?.DeepCopy();
      if (__isset.i32Val) copy.I32Val = I32Val?.DeepCopy();
      if (__isset.i64Val) copy.I64Val = I64Val?.DeepCopy();
      if (__isset.doubleVal) copy.DoubleVal = DoubleVal?.DeepCopy();
      if (__isset.stringVal) copy.StringVal = StringVal?.DeepCopy();
      if (__isset.binaryVal) copy.BinaryVal = BinaryVal?.DeepCopy();
      return copy;
    }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        // Every member is a struct, so any other wire type is skipped. If the wire carries two
        // members, both are read and both flags end up set.
        if (field.Type != TType.Struct) return false;
        switch (field.ID)
        {
          case 1: BoolVal = await TStructIO.StructAsync<TBoolColumn>(iprot, cancellationToken); return true;
          case 2: ByteVal = await TStructIO.StructAsync<TByteColumn>(iprot, cancellationToken); return true;
          case 3: I16Val = await TStructIO.StructAsync<TI16Column>(iprot, cancellationToken); return true;
          case 4: I32Val = await TStructIO.StructAsync<TI32Column>(iprot, cancellationToken); return true;
          case 5: I64Val = await TStructIO.StructAsync<TI64Column>(iprot, cancellationToken); return true;
          case 6: DoubleVal = await TStructIO.StructAsync<TDoubleColumn>(iprot, cancellationToken); return true;
          case 7: StringVal = await TStructIO.StructAsync<TStringColumn>(iprot, cancellationToken); return true;
          case 8: BinaryVal = await TStructIO.StructAsync<TBinaryColumn>(iprot, cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    /// <summary>
    /// The first flagged member in id order wins: with i32Val and stringVal both set, only i32Val
    /// goes out, as field 4. With no flag set, the throw comes after the struct header has been
    /// written and surfaces through the returned task.
    /// </summary>
    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TColumn", () =>
      {
        (string name, short id, TBase value) = __isset switch
        {
          { boolVal: true } => ("boolVal", (short)1, (TBase)BoolVal),
          { byteVal: true } => ("byteVal", (short)2, ByteVal),
          { i16Val: true } => ("i16Val", (short)3, I16Val),
          { i32Val: true } => ("i32Val", (short)4, I32Val),
          { i64Val: true } => ("i64Val", (short)5, I64Val),
          { doubleVal: true } => ("doubleVal", (short)6, DoubleVal),
          { stringVal: true } => ("stringVal", (short)7, StringVal),
          { binaryVal: true } => ("binaryVal", (short)8, BinaryVal),
          _ => throw new TProtocolException(TProtocolException.INVALID_DATA, "TColumn: no member is set"),
        };
        // The chosen member is written as a struct field under its own id, so its value must not
        // be null.
        return TStructIO.FieldAsync(oprot, name, TType.Struct, id, () => value.WriteAsync(oprot, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TRowSet : TBase
  {
    /// <summary>
    /// One TColumn per result column, in schema order; each carries that column's values and null
    /// bitmap.
    /// </summary>
    public List<TColumn> Columns { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        // Only the column list at id 3 is taken; ids 1 and 2, and any others, are skipped.
        if (field.ID != 3 || field.Type != TType.List) return false;
        Columns = await TStructIO.ListAsync(iprot, () => TStructIO.StructAsync<TColumn>(iprot, cancellationToken), cancellationToken);
        return true;
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TRowSet", async () =>
      {
        // With Columns null, the struct goes out with no fields, only the Stop marker.
        if (Columns != null)
          await TStructIO.FieldAsync(oprot, "columns", TType.List, 3,
            () => TStructIO.WriteListAsync(oprot, TType.Struct, Columns, c => c.WriteAsync(oprot, cancellationToken), cancellationToken),
            cancellationToken);
      }, cancellationToken);
  }

  public class TFetchResultsResp : TBase
  {
    public TStatus Status { get; set; }
    /// <summary>
    /// Stays false when field 2 is absent, so such a reply reads as having no more rows.
    /// </summary>
    public bool HasMoreRows { get; set; }
    /// <summary>
    /// Null when the reply carries no struct at field 3; on write it is then left out.
    /// </summary>
    public TRowSet Results { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        switch (field.ID, field.Type)
        {
          case (1, TType.Struct): Status = await TStructIO.StructAsync<TStatus>(iprot, cancellationToken); return true;
          case (2, TType.Bool): HasMoreRows = await iprot.ReadBoolAsync(cancellationToken); return true;
          case (3, TType.Struct): Results = await TStructIO.StructAsync<TRowSet>(iprot, cancellationToken); return true;
          default: return false;
        }
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TFetchResultsResp", async () =>
      {
        await TStructIO.FieldAsync(oprot, "status", TType.Struct, 1, () => Status.WriteAsync(oprot, cancellationToken), cancellationToken);
        await TStructIO.FieldAsync(oprot, "hasMoreRows", TType.Bool, 2, () => oprot.WriteBoolAsync(HasMoreRows, cancellationToken), cancellationToken);
        if (Results != null)
          await TStructIO.FieldAsync(oprot, "results", TType.Struct, 3, () => Results.WriteAsync(oprot, cancellationToken), cancellationToken);
      }, cancellationToken);
  }

  public class TCloseOperationReq : TBase
  {
    public TOperationHandle OperationHandle { get; set; }

    public Task ReadAsync(TProtocol iprot, CancellationToken cancellationToken) =>
      TStructIO.ReadAsync(iprot, async field =>
      {
        if (field.ID != 1 || field.Type != TType.Struct) return false;
        // Only the handle at field 1 is read; any other field is skipped.
        OperationHandle = await TStructIO.StructAsync<TOperationHandle>(iprot, cancellationToken);
        return true;
      }, cancellationToken);

    public Task WriteAsync(TProtocol oprot, CancellationToken cancellationToken) =>
      TStructIO.WriteAsync(oprot, "TCloseOperationReq", () =>
        TStructIO.FieldAsync(oprot, "operationHandle", TType.Struct, 1, () => OperationHandle.WriteAsync(oprot, cancellationToken), cancellationToken),
        cancellationToken);
  }

  public class TCLIService
  {
    /// <summary>
    /// The client side of the service: each call sends "Name" with its request as argument 1 and reads the
    /// reply's result (field 0), or the TApplicationException the server sent instead.
    /// </summary>
    public class Client : TBaseClient
    {
      /// <summary>
      /// The same protocol writes the requests and reads the replies.
      /// </summary>
      public Client(TProtocol protocol) : this(protocol, protocol)
      {
      }

      public Client(TProtocol inputProtocol, TProtocol outputProtocol) : base(inputProtocol, outputProtocol)
      {
      }

      /// <summary>
      /// CallAsync writes and then reads on shared protocols without locking, so calls on one
      /// Client must run one after another.
      /// </summary>
      public Task<TOpenSessionResp> OpenSession(TOpenSessionReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TOpenSessionResp>("OpenSession", req, cancellationToken);

      public Task<TCloseSessionResp> CloseSession(TCloseSessionReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TCloseSessionResp>("CloseSession", req, cancellationToken);

      public Task<TGetInfoResp> GetInfo(TGetInfoReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TGetInfoResp>("GetInfo", req, cancellationToken);

      public Task<TExecuteStatementResp> ExecuteStatement(TExecuteStatementReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TExecuteStatementResp>("ExecuteStatement", req, cancellationToken);

      public Task<TGetResultSetMetadataResp> GetResultSetMetadata(TGetResultSetMetadataReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TGetResultSetMetadataResp>("GetResultSetMetadata", req, cancellationToken);

      public Task<TFetchResultsResp> FetchResults(TFetchResultsReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TFetchResultsResp>("FetchResults", req, cancellationToken);

      public Task<TCloseOperationResp> CloseOperation(TCloseOperationReq req, CancellationToken cancellationToken = default) =>
        CallAsync<TCloseOperationResp>("CloseOperation", req, cancellationToken);

      /// <summary>
      /// Sends one Call message whose argument struct is named name plus "_args", with req as field
      /// 1. It then reads one reply message and returns its success result or throws.
      /// </summary>
      private async Task<TResp> CallAsync<TResp>(string name, TBase req, CancellationToken cancellationToken) where TResp : TBase, new()
      {
        await OutputProtocol.WriteMessageBeginAsync(new TMessage(name, TMessageType.Call, SeqId), cancellationToken);
        await TStructIO.WriteAsync(OutputProtocol, name + "_args", () =>
          TStructIO.FieldAsync(OutputProtocol, "req", TType.Struct, 1, () => req.WriteAsync(OutputProtocol, cancellationToken), cancellationToken),
          cancellationToken);
        await OutputProtocol.WriteMessageEndAsync(cancellationToken);
        // Without the flush, a buffered transport could hold the request back while the read below
        // waits for a reply that never comes.
        await OutputProtocol.Transport.FlushAsync(cancellationToken);

        var message = await InputProtocol.ReadMessageBeginAsync(cancellationToken);
        // The body of an Exception message is a TApplicationException, not a result struct.
        if (message.Type == TMessageType.Exception)
        {
          var error = await TApplicationException.ReadAsync(InputProtocol, cancellationToken);
          // The message end is read before throwing, so the protocol sits at the next message
          // boundary for the next call.
          await InputProtocol.ReadMessageEndAsync(cancellationToken);
          throw error;
        }

        // Stays null unless field 0 is read, because TResp is a class.
        TResp success = default;
        await TStructIO.ReadAsync(InputProtocol, async field =>
        {
          // Field 0 is the success value. Every other result field is skipped, so a declared
          // service exception also ends in MissingResult below.
          if (field.ID != 0 || field.Type != TType.Struct) return false;
          success = await TStructIO.StructAsync<TResp>(InputProtocol, cancellationToken);
          return true;
        }, cancellationToken);
        // Read before the missing-result check, so the whole reply is consumed in either case.
        await InputProtocol.ReadMessageEndAsync(cancellationToken);
        if (success == null)
          throw new TApplicationException(TApplicationException.ExceptionType.MissingResult, name + " failed: unknown result");
        return success;
      }
    }
  }
}
