using ProtoBuf;
namespace spif
{
#if !NO_CONTRACT
	[ProtoContract(Name=@"IndexType")]
#endif
	public enum IndexType
	{
		
		[ProtoEnum(Name=@"IDR", Value=1)]
		IDR = 1,
		[ProtoEnum(Name=@"IFRAME", Value=2)]
		IFRAME = 2,
	}

}
