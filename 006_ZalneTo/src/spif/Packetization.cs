using ProtoBuf;
namespace spif
{
#if !NO_CONTRACT
	[ProtoContract(Name=@"Packetization")]
#endif
	public enum Packetization
	{
		
		[ProtoEnum(Name=@"RAW", Value=1)]
		RAW = 1,
	}

}
