using ProtoBuf;
namespace spif
{
#if !NO_CONTRACT
	[ProtoContract(Name=@"TagType")]
#endif
	public enum TagType
	{
		
		[ProtoEnum(Name=@"STREAM", Value=1)]
		STREAM = 1,
		[ProtoEnum(Name=@"ESES", Value=2)]
		ESES = 2,
		[ProtoEnum(Name=@"UNIT", Value=3)]
		UNIT = 3,
		[ProtoEnum(Name=@"ERROR", Value=4)]
		ERROR = 4,
		[ProtoEnum(Name=@"FINISHED", Value=5)]
		FINISHED = 5,
		[ProtoEnum(Name=@"CONTROL", Value=6)]
		CONTROL = 6,
	}

}
