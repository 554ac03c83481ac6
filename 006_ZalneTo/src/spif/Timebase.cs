using ProtoBuf;
namespace spif
{
#if !NO_CONTRACT
	[ProtoContract(Name=@"Timebase")]
#endif
	public enum Timebase
	{
		
		[ProtoEnum(Name=@"LOCAL", Value=0)]
		LOCAL = 0,
		[ProtoEnum(Name=@"TB90KHz", Value=1)]
		TB90KHz = 1,
		[ProtoEnum(Name=@"TB1KHz", Value=2)]
		TB1KHz = 2,
	}

}
