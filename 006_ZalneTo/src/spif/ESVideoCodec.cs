using ProtoBuf;
namespace spif
{
#if !NO_CONTRACT
	[ProtoContract(Name=@"ESVideoCodec")]
#endif
	public enum ESVideoCodec
	{
		
		[ProtoEnum(Name=@"MPEG2Video", Value=1)]
		MPEG2Video = 1,
		[ProtoEnum(Name=@"H264Video", Value=2)]
		H264Video = 2,
		[ProtoEnum(Name=@"AnnexBH264Video", Value=3)]
		AnnexBH264Video = 3,
		[ProtoEnum(Name=@"RawYUVPlanes", Value=4)]
		RawYUVPlanes = 4,
		[ProtoEnum(Name=@"VideoAvcodec", Value=5)]
		VideoAvcodec = 5,
	}

}
