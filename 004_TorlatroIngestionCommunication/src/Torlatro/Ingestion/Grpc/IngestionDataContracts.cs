using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Torlatro.Ingestion.Grpc;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class IngestionDataRow : IMessage<IngestionDataRow>, IEquatable<IngestionDataRow>, IDeepCloneable<IngestionDataRow>, IBufferMessage
{
    public enum TypeOneofCase
    {
        None = 0,
        Node = 4,
        Edge = 5
    }

    public const int OffsetFieldNumber = 1;
    public const int MessageTypeFieldNumber = 2;
    public const int ActionFieldNumber = 3;
    public const int NodeFieldNumber = 4;
    public const int EdgeFieldNumber = 5;

    private static readonly MessageParser<IngestionDataRow> _parser = new MessageParser<IngestionDataRow>(() => new IngestionDataRow());

    private UnknownFieldSet? _unknownFields;
    private string messageType_ = string.Empty;
    private string action_ = string.Empty;
    private object? type_;
    private TypeOneofCase typeCase_ = TypeOneofCase.None;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public IngestionDataRow()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public IngestionDataRow(IngestionDataRow other) : this()
    {
        Offset = other.Offset;
        messageType_ = other.messageType_;
        action_ = other.action_;
        switch (other.TypeCase)
        {
            case TypeOneofCase.Node:
                Node = other.Node!.Clone();
                break;
            case TypeOneofCase.Edge:
                Edge = other.Edge!.Clone();
                break;
        }
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<IngestionDataRow> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => IngestionDataReflection.Descriptor.MessageTypes[2];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int Offset { get; set; }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string MessageType { get => messageType_; set => messageType_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Action { get => action_; set => action_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Node? Node
    {
        get => typeCase_ == TypeOneofCase.Node ? (Node?)type_ : null;
        set
        {
            type_ = value;
            typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.Node;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Edge? Edge
    {
        get => typeCase_ == TypeOneofCase.Edge ? (Edge?)type_ : null;
        set
        {
            type_ = value;
            typeCase_ = value == null ? TypeOneofCase.None : TypeOneofCase.Edge;
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public TypeOneofCase TypeCase => typeCase_;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearType()
    {
        typeCase_ = TypeOneofCase.None;
        type_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public IngestionDataRow Clone()
    {
        return new IngestionDataRow(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object? other)
    {
        return Equals(other as IngestionDataRow);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(IngestionDataRow? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (Offset != other.Offset) return false;
        if (MessageType != other.MessageType) return false;
        if (Action != other.Action) return false;
        if (!object.Equals(Node, other.Node)) return false;
        if (!object.Equals(Edge, other.Edge)) return false;
        if (TypeCase != other.TypeCase) return false;
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (Offset != 0) hash ^= Offset.GetHashCode();
        if (MessageType.Length != 0) hash ^= MessageType.GetHashCode();
        if (Action.Length != 0) hash ^= Action.GetHashCode();
        if (typeCase_ == TypeOneofCase.Node) hash ^= Node!.GetHashCode();
        if (typeCase_ == TypeOneofCase.Edge) hash ^= Edge!.GetHashCode();
        hash ^= (int)typeCase_;
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Offset != 0)
        {
            output.WriteRawTag(8);
            output.WriteInt32(Offset);
        }
        if (MessageType.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(MessageType);
        }
        if (Action.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(Action);
        }
        if (typeCase_ == TypeOneofCase.Node)
        {
            output.WriteRawTag(34);
            output.WriteMessage(Node);
        }
        if (typeCase_ == TypeOneofCase.Edge)
        {
            output.WriteRawTag(42);
            output.WriteMessage(Edge);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (Offset != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(Offset);
        }
        if (MessageType.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(MessageType);
        }
        if (Action.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(Action);
        }
        if (typeCase_ == TypeOneofCase.Node)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(Node);
        }
        if (typeCase_ == TypeOneofCase.Edge)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(Edge);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(IngestionDataRow? other)
    {
        if (other == null)
        {
            return;
        }
        if (other.Offset != 0)
        {
            Offset = other.Offset;
        }
        if (other.MessageType.Length != 0)
        {
            MessageType = other.MessageType;
        }
        if (other.Action.Length != 0)
        {
            Action = other.Action;
        }
        switch (other.TypeCase)
        {
            case TypeOneofCase.Node:
                if (Node == null)
                {
                    Node = new Node();
                }
                Node.MergeFrom(other.Node);
                break;
            case TypeOneofCase.Edge:
                if (Edge == null)
                {
                    Edge = new Edge();
                }
                Edge.MergeFrom(other.Edge);
                break;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 8:
                    Offset = input.ReadInt32();
                    break;
                case 18:
                    MessageType = input.ReadString();
                    break;
                case 26:
                    Action = input.ReadString();
                    break;
                case 34:
                {
                    Node nodeBuilder = new Node();
                    if (typeCase_ == TypeOneofCase.Node)
                    {
                        nodeBuilder.MergeFrom(Node);
                    }
                    input.ReadMessage(nodeBuilder);
                    Node = nodeBuilder;
                    break;
                }
                case 42:
                {
                    Edge edgeBuilder = new Edge();
                    if (typeCase_ == TypeOneofCase.Edge)
                    {
                        edgeBuilder.MergeFrom(Edge);
                    }
                    input.ReadMessage(edgeBuilder);
                    Edge = edgeBuilder;
                    break;
                }
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class Node : IMessage<Node>, IEquatable<Node>, IDeepCloneable<Node>, IBufferMessage
{
    public const int KeyValueFieldNumber = 1;
    public const int KeyHashFieldNumber = 2;
    public const int ParentKeyValueFieldNumber = 3;
    public const int ParentKeyHashFieldNumber = 4;
    public const int ContentFieldNumber = 5;

    private static readonly MessageParser<Node> _parser = new MessageParser<Node>(() => new Node());

    private UnknownFieldSet? _unknownFields;
    private string keyValue_ = string.Empty;
    private Google.Protobuf.ByteString keyHash_ = Google.Protobuf.ByteString.Empty;
    private string parentKeyValue_ = string.Empty;
    private Google.Protobuf.ByteString parentKeyHash_ = Google.Protobuf.ByteString.Empty;
    private Google.Protobuf.ByteString content_ = Google.Protobuf.ByteString.Empty;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Node()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Node(Node other) : this()
    {
        keyValue_ = other.keyValue_;
        keyHash_ = other.keyHash_;
        parentKeyValue_ = other.parentKeyValue_;
        parentKeyHash_ = other.parentKeyHash_;
        content_ = other.content_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<Node> Parser => _parser;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => IngestionDataReflection.Descriptor.MessageTypes[3];

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string KeyValue { get => keyValue_; set => keyValue_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Google.Protobuf.ByteString KeyHash { get => keyHash_; set => keyHash_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ParentKeyValue { get => parentKeyValue_; set => parentKeyValue_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Google.Protobuf.ByteString ParentKeyHash { get => parentKeyHash_; set => parentKeyHash_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Google.Protobuf.ByteString Content { get => content_; set => content_ = ProtoPreconditions.CheckNotNull(value, "value"); }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public Node Clone()
    {
        return new Node(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object? other)
    {
        return Equals(other as Node);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(Node? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (KeyValue != other.KeyValue) return false;
        if (KeyHash != other.KeyHash) return false;
        if (ParentKeyValue != other.ParentKeyValue) return false;
        if (ParentKeyHash != other.ParentKeyHash) return false;
        if (Content != other.Content) return false;
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (KeyValue.Length != 0) hash ^= KeyValue.GetHashCode();
        if (KeyHash.Length != 0) hash ^= KeyHash.GetHashCode();
        if (ParentKeyValue.Length != 0) hash ^= ParentKeyValue.GetHashCode();
        if (ParentKeyHash.Length != 0) hash ^= ParentKeyHash.GetHashCode();
        if (Content.Length != 0) hash ^= Content.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (KeyValue.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(KeyValue);
        }
        if (KeyHash.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteBytes(KeyHash);
        }
        if (ParentKeyValue.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(ParentKeyValue);
        }
        if (ParentKeyHash.Length != 0)
        {
            output.WriteRawTag(34);
            output.WriteBytes(ParentKeyHash);
        }
        if (Content.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteBytes(Content);
        }
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (KeyValue.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(KeyValue);
        }
        if (KeyHash.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeBytesSize(KeyHash);
        }
        if (ParentKeyValue.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ParentKeyValue);
        }
        if (ParentKeyHash.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeBytesSize(ParentKeyHash);
        }
        if (Content.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeBytesSize(Content);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(Node? other)
    {
        if (other == null)
        {
            return;
        }
        if (other.KeyValue.Length != 0)
        {
            KeyValue = other.KeyValue;
        }
        if (other.KeyHash.Length != 0)
        {
            KeyHash = other.KeyHash;
        }
        if (other.ParentKeyValue.Length != 0)
        {
            ParentKeyValue = other.ParentKeyValue;
        }
        if (other.ParentKeyHash.Length != 0)
        {
            ParentKeyHash = other.ParentKeyHash;
        }
        if (other.Content.Length != 0)
        {
            Content = other.Content;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    KeyValue = input.ReadString();
                    break;
                case 18:
                    KeyHash = input.ReadBytes();
                    break;
                case 26:
                    ParentKeyValue = input.ReadString();
                    break;
                case 34:
                    ParentKeyHash = input.ReadBytes();
                    break;
                case 42:
                    Content = input.ReadBytes();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
