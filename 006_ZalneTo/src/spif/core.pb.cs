/*
 * Defines protobuf-net message classes for a tagged stream format. A Tag has a required TagType
 * and up to six optional sub-messages (Stream, ES, Unit, Error, Finished, Control) that stay null
 * when absent, and a Stream carries a repeated list of FrameIndex entries. On the wire each member
 * is known only by its ProtoMember number, not by its name or declaration order, so renumbering a
 * member changes how data already written is read. Required members are always written, optional
 * scalars and strings fall back to their DefaultValue when absent, and every class keeps
 * unrecognised fields in its own lazily created extension object so they survive a read and
 * rewrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
namespace spif
{
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"FrameIndex")]
  public partial class FrameIndex : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Required, so the serializer writes it even at its default value; the enum is encoded as a
    /// varint integer.
    /// </summary>
    private spif.IndexType _ftype;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"ftype", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public spif.IndexType ftype
    {
      get { return _ftype; }
      set { _ftype = value; }
    }
    
    /// <summary>
    /// Also required; as a signed varint, a negative time takes ten bytes on the wire while small
    /// positive ones take one or two.
    /// </summary>
    private long _time;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"time", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public long time
    {
      get { return _time; }
      set { _time = value; }
    }
    
    /// <summary>
    /// Optional with a declared default of 0, so an absent offset reads back as 0 and cannot be
    /// told apart from an explicit 0.
    /// </summary>
    private long _offset = default(long);
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"offset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(long))]
    public long offset
    {
      get { return _offset; }
      set { _offset = value; }
    }
    /// <summary>
    /// Starts null and holds any fields whose numbers this class does not declare.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// Hands the field by reference to protobuf-net's helper, which allocates storage only when
    /// createIfMissing is true.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Stream")]
  public partial class Stream : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Get-only and created up front, so the list is never null; deserialization adds entries to
    /// it, and repeated field 4 keeps the order in which the entries were written.
    /// </summary>
    private readonly global::System.Collections.Generic.List<spif.FrameIndex> _index = new global::System.Collections.Generic.List<spif.FrameIndex>();
    [global::ProtoBuf.ProtoMember(4, Name=@"index", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<spif.FrameIndex> index
    {
      get { return _index; }
    }
  
    /// <summary>
    /// Field 1, although declared after index; required like packetization and timebase.
    /// </summary>
    private string _stream_magic;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"stream_magic", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string stream_magic
    {
      get { return _stream_magic; }
      set { _stream_magic = value; }
    }
    
    /// <summary>
    /// Required like timebase; both are enum-typed, so what their numbers mean depends on the enum
    /// definitions rather than on this class.
    /// </summary>
    private spif.Packetization _packetization;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"packetization", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public spif.Packetization packetization
    {
      get { return _packetization; }
      set { _packetization = value; }
    }
    
    private spif.Timebase _timebase;
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"timebase", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public spif.Timebase timebase
    {
      get { return _timebase; }
      set { _timebase = value; }
    }
    
    /// <summary>
    /// Starts as an empty string rather than null, so a message without info reads back as "".
    /// </summary>
    private string _info = "";
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"info", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string info
    {
      get { return _info; }
      set { _info = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"ES")]
  public partial class ES : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Required and signed; a negative value still round-trips but costs ten bytes as a varint.
    /// </summary>
    private int _esno;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"esno", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int esno
    {
      get { return _esno; }
      set { _esno = value; }
    }
    
    /// <summary>
    /// Optional; 0 is both the default and the value read when the field is absent.
    /// </summary>
    private int _version = default(int);
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"version", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int version
    {
      get { return _version; }
      set { _version = value; }
    }
    
    /// <summary>
    /// Required; with esno and escodec it is one of three required ES members, while version and
    /// info are optional.
    /// </summary>
    private spif.ESType _estype;
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"estype", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public spif.ESType estype
    {
      get { return _estype; }
      set { _estype = value; }
    }
    
    /// <summary>
    /// A plain int rather than an enum, so any number is accepted without being checked against a
    /// list of known values.
    /// </summary>
    private int _escodec;
    [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name=@"escodec", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int escodec
    {
      get { return _escodec; }
      set { _escodec = value; }
    }
    
    /// <summary>
    /// Field 5 in ES, the same number Stream uses for its own info.
    /// </summary>
    private string _info = "";
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"info", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string info
    {
      get { return _info; }
      set { _info = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Unit")]
  public partial class Unit : global::ProtoBuf.IExtensible
  {
    private int _esno;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"esno", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int esno
    {
      get { return _esno; }
      set { _esno = value; }
    }
    
    /// <summary>
    /// Same optional version member as in ES, with the same field number 2 and default 0.
    /// </summary>
    private int _version = default(int);
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"version", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(int))]
    public int version
    {
      get { return _version; }
      set { _version = value; }
    }
    
    private bool _rap = default(bool);
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"rap", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(bool))]
    public bool rap
    {
      get { return _rap; }
      set { _rap = value; }
    }
    
    /// <summary>
    /// Required and unsigned; with TwosComplement a ulong is written as an unsigned varint, so the
    /// full 64-bit range round-trips.
    /// </summary>
    private ulong _dts;
    [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name=@"dts", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ulong dts
    {
      get { return _dts; }
      set { _dts = value; }
    }
    
    /// <summary>
    /// Required like dts; the two values are independent fields with nothing in this class relating
    /// them.
    /// </summary>
    private ulong _pts;
    [global::ProtoBuf.ProtoMember(5, IsRequired = true, Name=@"pts", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ulong pts
    {
      get { return _pts; }
      set { _pts = value; }
    }
    
    /// <summary>
    /// Required unsigned length, numbered 7 even though duration, declared below it, is 6.
    /// </summary>
    private ulong _length;
    [global::ProtoBuf.ProtoMember(7, IsRequired = true, Name=@"length", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ulong length
    {
      get { return _length; }
      set { _length = value; }
    }
    
    /// <summary>
    /// Signed, unlike dts and pts, so a negative duration can be stored; an absent one reads as 0.
    /// </summary>
    private long _duration = default(long);
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"duration", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(long))]
    public long duration
    {
      get { return _duration; }
      set { _duration = value; }
    }
    
    /// <summary>
    /// Field 8, after length (7); absent info reads back as an empty string.
    /// </summary>
    private string _info = "";
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"info", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string info
    {
      get { return _info; }
      set { _info = value; }
    }
    
    /// <summary>
    /// rap, shared, round and offset are optional and default to false or 0, so a producer that
    /// leaves them unset writes nothing for them.
    /// </summary>
    private bool _shared = default(bool);
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"shared", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(bool))]
    public bool shared
    {
      get { return _shared; }
      set { _shared = value; }
    }
    
    private uint _round = default(uint);
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"round", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint round
    {
      get { return _round; }
      set { _round = value; }
    }
    
    /// <summary>
    /// A 32-bit unsigned offset, narrower than the signed 64-bit offset in FrameIndex.
    /// </summary>
    private uint _offset = default(uint);
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"offset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint offset
    {
      get { return _offset; }
      set { _offset = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Error")]
  public partial class Error : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The only required member of Error; domain and strerr are optional.
    /// </summary>
    private int _code;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"code", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int code
    {
      get { return _code; }
      set { _code = value; }
    }
    
    private string _domain = "";
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"domain", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string domain
    {
      get { return _domain; }
      set { _domain = value; }
    }
    
    /// <summary>
    /// Like domain, strerr starts as "", so an Error carrying only a code still has non-null
    /// strings.
    /// </summary>
    private string _strerr = "";
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"strerr", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string strerr
    {
      get { return _strerr; }
      set { _strerr = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Finished")]
  public partial class Finished : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Required string field 1; chksum is optional and reads as 0 when absent.
    /// </summary>
    private string _finish_magic;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"finish_magic", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string finish_magic
    {
      get { return _finish_magic; }
      set { _finish_magic = value; }
    }
    
    private uint _chksum = default(uint);
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"chksum", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(uint))]
    public uint chksum
    {
      get { return _chksum; }
      set { _chksum = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Control")]
  public partial class Control : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Declared first but numbered 2; length, declared next, is the required field 1.
    /// </summary>
    private string _cname = "";
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"cname", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string cname
    {
      get { return _cname; }
      set { _cname = value; }
    }
    
    private uint _length;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"length", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public uint length
    {
      get { return _length; }
      set { _length = value; }
    }
    
    /// <summary>
    /// Optional flag, false when absent; remote_address likewise defaults to an empty string.
    /// </summary>
    private bool _cobject = default(bool);
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"cobject", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(bool))]
    public bool cobject
    {
      get { return _cobject; }
      set { _cobject = value; }
    }
    
    private string _remote_address = "";
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"remote_address", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue("")]
    public string remote_address
    {
      get { return _remote_address; }
      set { _remote_address = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::System.Serializable, global::ProtoBuf.ProtoContract(Name=@"Tag")]
  public partial class Tag : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Required field 1; the six sub-message members that follow are optional and start as null.
    /// </summary>
    private spif.TagType _type;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public spif.TagType type
    {
      get { return _type; }
      set { _type = value; }
    }
    
    /// <summary>
    /// default(spif.Stream) is null, so a Tag without a stream member keeps null here after
    /// deserialization and a reader must test each sub-message for null.
    /// </summary>
    private spif.Stream _stream = default(spif.Stream);
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"stream", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(spif.Stream))]
    public spif.Stream stream
    {
      get { return _stream; }
      set { _stream = value; }
    }
    
    /// <summary>
    /// es, unit, error, finish and control behave like stream: null means the message was not
    /// present.
    /// </summary>
    private spif.ES _es = default(spif.ES);
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"es", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(spif.ES))]
    public spif.ES es
    {
      get { return _es; }
      set { _es = value; }
    }
    
    private spif.Unit _unit = default(spif.Unit);
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"unit", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(spif.Unit))]
    public spif.Unit unit
    {
      get { return _unit; }
      set { _unit = value; }
    }
    
    private spif.Error _error = default(spif.Error);
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"error", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(spif.Error))]
    public spif.Error error
    {
      get { return _error; }
      set { _error = value; }
    }
    
    /// <summary>
    /// A null sub-message is not written, so only the members actually set appear in an encoded
    /// Tag.
    /// </summary>
    private spif.Finished _finish = default(spif.Finished);
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"finish", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(spif.Finished))]
    public spif.Finished finish
    {
      get { return _finish; }
      set { _finish = value; }
    }

    /// <summary>
    /// Field 7, the highest number in Tag; a field with a higher number, when read, goes into the
    /// extension object instead of being lost.
    /// </summary>
    private spif.Control _control = default(spif.Control);
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"control", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(spif.Control))]
    public spif.Control control
    {
      get { return _control; }
      set { _control = value; }
    }
    /// <summary>
    /// Each class has its own extension field, so unknown data is kept per message, not only at the
    /// Tag level.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
    

}
