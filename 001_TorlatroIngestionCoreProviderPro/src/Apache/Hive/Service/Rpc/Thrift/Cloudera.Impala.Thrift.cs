/*
 * Holds Thrift support code for a close-operation response, plus equality, hashing and deep-copy
 * helpers for the collection types used by the service's structs. The static extension class
 * handles one collection shape per group of three methods: Equals and GetHashCode hand the
 * contents to the Thrift library's TCollections, and DeepCopy builds a new collection, calling
 * DeepCopy on struct elements and copying the rest as they are. TCloseOperationResp carries one
 * required TStatus and moves it through a TProtocol as field 1, using the same increment and
 * decrement of recursion depth around its read and write passes. None of these methods share
 * state; each works only on its arguments or on its own instance.
 */
namespace Apache.Hive.Service.Rpc.Thrift
{
  using System.Collections.Generic;
  using System.Linq;
  using global::Thrift.Protocol;
  using global::Thrift.Protocol.Entities;
  using global::Thrift.Protocol.Utilities;
  using global::Thrift.Transport;
  using global::Thrift.Transport.Client;
  using global::Thrift.Transport.Server;
  using global::Thrift.Processor;

  /// <summary>
  /// Every group follows the same pattern, so a new collection type can be added by copying a group
  /// and changing only how DeepCopy copies each element.
  /// </summary>
  public static class TCLIService_genExtensions
  {
    public static bool Equals(this Dictionary<string, Apache.Hive.Service.Rpc.Thrift.TTypeQualifierValue> instance, object that)
    {
      // The `as` cast gives null both for a null argument and for a different collection type, so
      // either case returns false before TCollections is reached.
      var other = that as Dictionary<string, Apache.Hive.Service.Rpc.Thrift.TTypeQualifierValue>;
      if (other == null) return false;
      // Returning early when both references are the same collection skips the element-by-element
      // comparison entirely.
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this Dictionary<string, Apache.Hive.Service.Rpc.Thrift.TTypeQualifierValue> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    /// <summary>
    /// A null source returns null rather than an empty dictionary, so callers can copy an optional
    /// field without checking for null first.
    /// </summary>
    public static Dictionary<string, Apache.Hive.Service.Rpc.Thrift.TTypeQualifierValue> DeepCopy(this Dictionary<string, Apache.Hive.Service.Rpc.Thrift.TTypeQualifierValue> source)
    {
      if (source == null)
        return null;

      // Presizing to source.Count avoids rehashing while the entries are added; because the keys
      // come from an existing dictionary, Add never sees a duplicate.
      var result = new Dictionary<string, Apache.Hive.Service.Rpc.Thrift.TTypeQualifierValue>(source.Count);
      foreach (var entry in source)
      {
        // Each value gets its own DeepCopy, so changing a qualifier value in the copy leaves the
        // source's value untouched. Keys are strings and are shared.
        result.Add(entry.Key, entry.Value.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this Dictionary<string, int> instance, object that)
    {
      var other = that as Dictionary<string, int>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this Dictionary<string, int> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static Dictionary<string, int> DeepCopy(this Dictionary<string, int> source)
    {
      if (source == null)
        return null;

      var result = new Dictionary<string, int>(source.Count);
      foreach (var entry in source)
      {
        // Copying int values is enough for a full copy, because value types carry no shared state.
        result.Add(entry.Key, entry.Value);
      }
      return result;
    }

    public static bool Equals(this Dictionary<string, string> instance, object that)
    {
      var other = that as Dictionary<string, string>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this Dictionary<string, string> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static Dictionary<string, string> DeepCopy(this Dictionary<string, string> source)
    {
      if (source == null)
        return null;

      var result = new Dictionary<string, string>(source.Count);
      foreach (var entry in source)
      {
        // Sharing string references is enough here, because strings are immutable; only the
        // dictionary itself is new.
        result.Add(entry.Key, entry.Value);
      }
      return result;
    }

    public static bool Equals(this List<List<string>> instance, object that)
    {
      var other = that as List<List<string>>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<List<string>> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<List<string>> DeepCopy(this List<List<string>> source)
    {
      if (source == null)
        return null;

      var result = new List<List<string>>(source.Count);
      foreach (var elem in source)
      {
        // Each inner list is copied through the List<string> DeepCopy below. As an extension
        // method, it also runs on a null inner list and returns null, so null entries stay null in
        // the copy.
        result.Add(elem.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this List<bool> instance, object that)
    {
      var other = that as List<bool>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<bool> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<bool> DeepCopy(this List<bool> source)
    {
      if (source == null)
        return null;

      var result = new List<bool>(source.Count);
      foreach (var elem in source)
      {
        // Bool elements are values, so adding them to the new list gives a copy that does not
        // depend on the source.
        result.Add(elem);
      }
      return result;
    }

    public static bool Equals(this List<byte[]> instance, object that)
    {
      var other = that as List<byte[]>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<byte[]> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<byte[]> DeepCopy(this List<byte[]> source)
    {
      if (source == null)
        return null;

      var result = new List<byte[]>(source.Count);
      foreach (var elem in source)
      {
        // ToArray gives each element its own new array, so writing into a byte array in the copy
        // does not touch the source; a null element would make Enumerable.ToArray throw
        // ArgumentNullException.
        result.Add(elem.ToArray());
      }
      return result;
    }

    public static bool Equals(this List<double> instance, object that)
    {
      var other = that as List<double>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<double> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<double> DeepCopy(this List<double> source)
    {
      if (source == null)
        return null;

      var result = new List<double>(source.Count);
      foreach (var elem in source)
      {
        // Double elements are values, so copying them one by one gives a fully independent list,
        // NaN entries included.
        result.Add(elem);
      }
      return result;
    }

    public static bool Equals(this List<Apache.Hive.Service.Rpc.Thrift.TColumn> instance, object that)
    {
      var other = that as List<Apache.Hive.Service.Rpc.Thrift.TColumn>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<Apache.Hive.Service.Rpc.Thrift.TColumn> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<Apache.Hive.Service.Rpc.Thrift.TColumn> DeepCopy(this List<Apache.Hive.Service.Rpc.Thrift.TColumn> source)
    {
      if (source == null)
        return null;

      var result = new List<Apache.Hive.Service.Rpc.Thrift.TColumn>(source.Count);
      foreach (var elem in source)
      {
        // Column elements are copied through their own DeepCopy, so the new list holds no
        // references to the source's column objects.
        result.Add(elem.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this List<Apache.Hive.Service.Rpc.Thrift.TColumnDesc> instance, object that)
    {
      var other = that as List<Apache.Hive.Service.Rpc.Thrift.TColumnDesc>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<Apache.Hive.Service.Rpc.Thrift.TColumnDesc> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<Apache.Hive.Service.Rpc.Thrift.TColumnDesc> DeepCopy(this List<Apache.Hive.Service.Rpc.Thrift.TColumnDesc> source)
    {
      if (source == null)
        return null;

      var result = new List<Apache.Hive.Service.Rpc.Thrift.TColumnDesc>(source.Count);
      foreach (var elem in source)
      {
        // Column descriptors get their own DeepCopy, so editing a descriptor in the copy cannot
        // change the source list's entries.
        result.Add(elem.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this List<Apache.Hive.Service.Rpc.Thrift.TColumnValue> instance, object that)
    {
      var other = that as List<Apache.Hive.Service.Rpc.Thrift.TColumnValue>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<Apache.Hive.Service.Rpc.Thrift.TColumnValue> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<Apache.Hive.Service.Rpc.Thrift.TColumnValue> DeepCopy(this List<Apache.Hive.Service.Rpc.Thrift.TColumnValue> source)
    {
      if (source == null)
        return null;

      var result = new List<Apache.Hive.Service.Rpc.Thrift.TColumnValue>(source.Count);
      foreach (var elem in source)
      {
        // Each column value is copied through DeepCopy, so the copied list and the source list
        // share no mutable element.
        result.Add(elem.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this List<Apache.Hive.Service.Rpc.Thrift.TRow> instance, object that)
    {
      var other = that as List<Apache.Hive.Service.Rpc.Thrift.TRow>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<Apache.Hive.Service.Rpc.Thrift.TRow> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<Apache.Hive.Service.Rpc.Thrift.TRow> DeepCopy(this List<Apache.Hive.Service.Rpc.Thrift.TRow> source)
    {
      if (source == null)
        return null;

      var result = new List<Apache.Hive.Service.Rpc.Thrift.TRow>(source.Count);
      foreach (var elem in source)
      {
        // Rows are copied through DeepCopy, so the copied rows and the source rows can be edited
        // on their own.
        result.Add(elem.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this List<Apache.Hive.Service.Rpc.Thrift.TTypeEntry> instance, object that)
    {
      var other = that as List<Apache.Hive.Service.Rpc.Thrift.TTypeEntry>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<Apache.Hive.Service.Rpc.Thrift.TTypeEntry> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<Apache.Hive.Service.Rpc.Thrift.TTypeEntry> DeepCopy(this List<Apache.Hive.Service.Rpc.Thrift.TTypeEntry> source)
    {
      if (source == null)
        return null;

      var result = new List<Apache.Hive.Service.Rpc.Thrift.TTypeEntry>(source.Count);
      foreach (var elem in source)
      {
        // Type entries get their own DeepCopy, so the new list owns fresh entry objects instead of
        // sharing the source's.
        result.Add(elem.DeepCopy());
      }
      return result;
    }

    public static bool Equals(this List<int> instance, object that)
    {
      var other = that as List<int>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<int> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<int> DeepCopy(this List<int> source)
    {
      if (source == null)
        return null;

      var result = new List<int>(source.Count);
      foreach (var elem in source)
      {
        // Ints are copied by value, so the new list needs no further copying of its elements.
        result.Add(elem);
      }
      return result;
    }

    public static bool Equals(this List<long> instance, object that)
    {
      var other = that as List<long>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<long> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<long> DeepCopy(this List<long> source)
    {
      if (source == null)
        return null;

      var result = new List<long>(source.Count);
      foreach (var elem in source)
      {
        // Longs are copied by value, which makes this loop a full copy.
        result.Add(elem);
      }
      return result;
    }

    public static bool Equals(this List<sbyte> instance, object that)
    {
      var other = that as List<sbyte>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<sbyte> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<sbyte> DeepCopy(this List<sbyte> source)
    {
      if (source == null)
        return null;

      var result = new List<sbyte>(source.Count);
      foreach (var elem in source)
      {
        // Sbyte elements are values, so adding them directly gives a full copy.
        result.Add(elem);
      }
      return result;
    }

    public static bool Equals(this List<short> instance, object that)
    {
      var other = that as List<short>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<short> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<short> DeepCopy(this List<short> source)
    {
      if (source == null)
        return null;

      var result = new List<short>(source.Count);
      foreach (var elem in source)
      {
        // Short elements are values, so adding them directly gives a full copy.
        result.Add(elem);
      }
      return result;
    }

    public static bool Equals(this List<string> instance, object that)
    {
      var other = that as List<string>;
      if (other == null) return false;
      if (ReferenceEquals(instance, other)) return true;
      return global::Thrift.Collections.TCollections.Equals(instance, other);
    }

    public static int GetHashCode(this List<string> instance)
    {
      return global::Thrift.Collections.TCollections.GetHashCode(instance);
    }

    public static List<string> DeepCopy(this List<string> source)
    {
      if (source == null)
        return null;

      var result = new List<string>(source.Count);
      foreach (var elem in source)
      {
        // Strings are immutable, so sharing them keeps the copy independent of the source.
        result.Add(elem);
      }
      return result;
    }
  }

  /// <summary>
  /// A single-field response struct whose only member is a Status that must be present on the wire.
  /// </summary>
  public class TCloseOperationResp : TBase, TUnionBase
  {
    /// <summary>
    /// Leaves Status null; a caller must set it before writing, or the result cannot be read back
    /// by ReadAsync.
    /// </summary>
    public TCloseOperationResp()
    {
    }

    public TCloseOperationResp(TStatus status) : this()
    {
      this.Status = status;
    }

    public TStatus Status { get; set; }

    /// <summary>
    /// Status is deep-copied only when it is set, so copying a response with a null Status gives a
    /// copy with a null Status.
    /// </summary>
    public TCloseOperationResp DeepCopy()
    {
      var tmp446 = new TCloseOperationResp();
      if(Status != null)
      {
        tmp446.Status = this.Status.DeepCopy();
      }
      return tmp446;
    }

    public async global::System.Threading.Tasks.Task ReadAsync(TProtocol iprot, System.Threading.CancellationToken cancellationToken)
    {
      // The depth counter goes up before any reading and comes down in the finally block, so a
      // throw during reading still leaves the protocol's depth balanced for the caller's next
      // struct.
      iprot.IncrementRecursionDepth();
      try
      {
        // Tracks whether a usable field 1 arrived; the required-field check after the loop depends
        // on it.
        bool isset_status = false;
        TField field;
        await iprot.ReadStructBeginAsync(cancellationToken);
        // Fields can arrive in any order, and the loop runs until the Stop marker. A repeated
        // field 1 overwrites the Status read earlier.
        while (true)
        {
          field = await iprot.ReadFieldBeginAsync(cancellationToken);
          if (field.Type == TType.Stop) { 
            break;
          }
          switch (field.ID)
          {
            case 1:
              // A field 1 whose wire type is not Struct is skipped and does not set isset_status,
              // so unless a well-typed field 1 also arrives, the read fails at the end.
              if (field.Type == TType.Struct) {
                Status = new TStatus();
                await Status.ReadAsync(iprot, cancellationToken);
                isset_status = true;
              } else { 
                await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              }
              break;
            default: 
              // Unknown field IDs are consumed and thrown away, so data carrying extra fields
              // still parses.
              await TProtocolUtil.SkipAsync(iprot, field.Type, cancellationToken);
              break;
          }

          // ReadFieldEndAsync must follow every field, skipped or not, to keep the protocol
          // positioned at the next field header.
          await iprot.ReadFieldEndAsync(cancellationToken);
        }

        await iprot.ReadStructEndAsync(cancellationToken);
        // The check runs only after the whole struct has been read, so a missing status fails only
        // once the input has been fully consumed.
        if (!isset_status)
          throw new TProtocolException(TProtocolException.INVALID_DATA);
      }
      finally
      {
        iprot.DecrementRecursionDepth();
      }
    }

    public async global::System.Threading.Tasks.Task WriteAsync(TProtocol oprot, System.Threading.CancellationToken cancellationToken)
    {
      // This mirrors ReadAsync: the depth is raised for the nested Status write and lowered again
      // in finally.
      oprot.IncrementRecursionDepth();
      try
      {
        var struc = new TStruct("TCloseOperationResp");
        await oprot.WriteStructBeginAsync(struc, cancellationToken);
        // A single TField is filled in just before it is written; its name, type and ID must match
        // what ReadAsync expects for field 1.
        var field = new TField();
        // A null Status writes no field at all, only the stop marker, which this class's ReadAsync
        // rejects with INVALID_DATA.
        if (Status != null)
        {
          field.Name = "status";
          field.Type = TType.Struct;
          field.ID = 1;
          await oprot.WriteFieldBeginAsync(field, cancellationToken);
          await Status.WriteAsync(oprot, cancellationToken);
          await oprot.WriteFieldEndAsync(cancellationToken);
        }
        // The stop marker ends the loop in ReadAsync and must come before the struct end.
        await oprot.WriteFieldStopAsync(cancellationToken);
        await oprot.WriteStructEndAsync(cancellationToken);
      }
      finally
      {
        oprot.DecrementRecursionDepth();
      }
    }

    public override bool Equals(object that)
    {
      // The pattern match rejects null and other types, including subclasses of unrelated types,
      // before any field comparison.
      if (!(that is TCloseOperationResp other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Object.Equals treats two null Status values as equal and otherwise calls Status.Equals, so
      // an empty response equals another empty response.
      return System.Object.Equals(Status, other.Status);
    }

    public override int GetHashCode() {
      // With a null Status the hash is the seed, 157; with a Status hash of h it becomes 157 * 397
      // + h = 62329 + h.
      int hashcode = 157;
      // Unchecked lets the multiply-and-add wrap on overflow instead of throwing when overflow
      // checking is on.
      unchecked {
        if (Status != null)
          hashcode = (hashcode * 397) + Status.GetHashCode();
      }
      return hashcode;
    }

    public override string ToString()
    {
      var __sb = new global::System.Text.StringBuilder("TCloseOperationResp(");
      // With a null Status the result is "TCloseOperationResp()". Otherwise Status writes its own
      // text into the same builder after the ", Status: " label.
      if (Status != null)
      {
        __sb.Append(", Status: ");
        Status.ToString(__sb);
      }
      __sb.Append(')');
      return __sb.ToString();
    }

  }

}
